namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A group of widgets in the builder's catalog; categories sort by <see cref="Order"/>.</summary>
public sealed class WidgetCategoryDescriptor
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }
}
