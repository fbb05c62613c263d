using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Framework.Core.Panels;

/// <summary>The visible, localized menu of a panel, which handlers may still replace.</summary>
public sealed class PanelMenuFilter(IReadOnlyList<PanelMenuItem> items, string panelId)
    : ValueFilter<IReadOnlyList<PanelMenuItem>>(items)
{
    public string PanelId { get; } = panelId;
}
