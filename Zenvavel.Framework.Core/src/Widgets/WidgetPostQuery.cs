namespace Zenvavel.Framework.Core.Widgets;

/// <summary>
/// Which published posts a post widget lists: optional filters, the sort key and direction, and a
/// page of <paramref name="PageSize"/> posts skipping <paramref name="Offset"/> posts first.
/// </summary>
public sealed record WidgetPostQuery(
    string? PostType,
    Guid? CategoryId,
    Guid? TagId,
    Guid? AuthorId,
    string OrderBy,
    bool Descending,
    bool StickyFirst,
    int Page,
    int PageSize,
    int Offset);
