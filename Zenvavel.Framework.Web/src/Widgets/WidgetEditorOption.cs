namespace Zenvavel.Framework.Web.Widgets;

/// <summary>
/// Represents a selectable option in a widget editor field.
/// </summary>
public sealed record WidgetEditorOption(
    string Value,
    string Label);
