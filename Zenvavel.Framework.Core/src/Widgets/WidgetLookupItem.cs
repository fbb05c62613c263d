namespace Zenvavel.Framework.Core.Widgets;

/// <summary>One entry of a custom widget lookup: the stored value and what the picker shows.</summary>
public sealed record WidgetLookupItem(string Value, string Label, string? Detail = null, string? ImageUrl = null);
