namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A content item offered by a builder picker.</summary>
public sealed record WidgetContentLookup(Guid Id, string Label, string? Detail);
