namespace Zenvavel.Framework.Core.Widgets;

/// <summary>One link of a menu rendered by the menu widget, with its nested items.</summary>
public sealed record WidgetMenuItem(string Label, string Url, string? Target, IReadOnlyList<WidgetMenuItem> Children);
