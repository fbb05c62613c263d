namespace Zenvavel.Framework.Core.Portability;

/// <summary>An icon the page builder offers: the stored value (e.g. a CSS class), its label and the icon set it comes from.</summary>
public sealed record WidgetIcon(string Value, string Label, string Provider);

/// <summary>Offers icons to the page builder's icon picker.</summary>
public interface IWidgetIconProvider
{
    IEnumerable<WidgetIcon> GetIcons();
}
