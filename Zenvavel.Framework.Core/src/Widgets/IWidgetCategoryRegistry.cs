namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Every widget category the providers contribute, in order, looked up by name.</summary>
public interface IWidgetCategoryRegistry
{
    IReadOnlyList<WidgetCategoryDescriptor> All { get; }

    WidgetCategoryDescriptor? Find(string name);
}
