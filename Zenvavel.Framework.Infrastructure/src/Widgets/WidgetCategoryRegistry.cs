using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Framework.Infrastructure.Widgets;

/// <summary>Every widget category the registered providers contribute, by order then name; a later category with the same name replaces an earlier one.</summary>
public sealed class WidgetCategoryRegistry : IWidgetCategoryRegistry
{
    private readonly Dictionary<string, WidgetCategoryDescriptor> _byName = new(StringComparer.OrdinalIgnoreCase);

    public WidgetCategoryRegistry(IEnumerable<IWidgetCategoryProvider> providers)
    {
        foreach (var category in providers.SelectMany(provider => provider.GetCategories()))
        {
            _byName[category.Name] = category;
        }

        All = _byName.Values.OrderBy(category => category.Order)
            .ThenBy(category => category.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<WidgetCategoryDescriptor> All { get; }

    public WidgetCategoryDescriptor? Find(string name)
        => string.IsNullOrWhiteSpace(name) ? null : _byName.GetValueOrDefault(name.Trim());
}
