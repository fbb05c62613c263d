namespace Zenvavel.Framework.Core.Widgets;

/// <summary>One page of posts for a post widget, with the total number of matching posts.</summary>
public sealed record WidgetPostPage(IReadOnlyList<WidgetPostSummary> Items, int Page, int PageSize, int TotalCount);
