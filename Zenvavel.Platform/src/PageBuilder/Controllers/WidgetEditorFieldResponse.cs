/*
 * Carries the settings of one widget editor field as an immutable record: its label, kind,
 * required flag, bounds, choices and default value.
 */
using Zenvavel.Framework.Web.Widgets;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>
/// ItemFields holds records of this same type, so one field can describe nested items, each with
/// its own fields.
/// </summary>
public sealed record WidgetEditorFieldResponse(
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
    IReadOnlyList<WidgetEditorFieldResponse>? ItemFields,
    string? ItemLabel,
    string? AddLabel,
    string? ItemTitleField,
    int? MinItems,
    int? MaxItems,
    string? Source);
