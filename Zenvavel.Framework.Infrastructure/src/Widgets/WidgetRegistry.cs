using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Framework.Infrastructure.Widgets;

/// <summary>Every widget the registered providers contribute, indexed once by name (case-insensitive; a later widget with the same name replaces an earlier one).</summary>
public sealed class WidgetRegistry : IWidgetRegistry
{
    private readonly Dictionary<string, WidgetDescriptor> _byName = new(StringComparer.OrdinalIgnoreCase);

    public WidgetRegistry(IEnumerable<IWidgetProvider> providers)
    {
        foreach (var widget in providers.SelectMany(provider => provider.GetWidgets()))
        {
            _byName[widget.Name] = widget;
        }

        All = _byName.Values.OrderBy(widget => widget.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(widget => widget.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<WidgetDescriptor> All { get; }

    public WidgetDescriptor? Find(string name)
        => string.IsNullOrWhiteSpace(name) ? null : _byName.GetValueOrDefault(name.Trim());
}
