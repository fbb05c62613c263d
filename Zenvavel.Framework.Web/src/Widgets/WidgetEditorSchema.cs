namespace Zenvavel.Framework.Web.Widgets;

/// <summary>A widget as the page-builder editor lists it: identity, placement and its settings form.</summary>
public sealed record WidgetEditorSchema(
    string Name,
    string DisplayName,
    string Category,
    string? Icon,
    string? RequiredPermission,
    IReadOnlyList<WidgetEditorField> Fields);

/// <summary>One field of a widget's settings form; repeaters carry their item fields.</summary>
public sealed record WidgetEditorField(
    string Name,
    string Label,
    string Kind,
    bool Required,
    double? Min,
    double? Max,
    int? MaxLength,
    int? Rows,
    IReadOnlyList<WidgetEditorOption>? Options,
    object? DefaultValue,
    IReadOnlyList<WidgetEditorField>? ItemFields,
    string? ItemLabel,
    string? AddLabel,
    string? ItemTitleField,
    int? MinItems,
    int? MaxItems,
    string? Source);
