namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Contributes widget categories to the registry.</summary>
public interface IWidgetCategoryProvider
{
    IEnumerable<WidgetCategoryDescriptor> GetCategories();
}
