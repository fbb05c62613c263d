namespace Zenvavel.Framework.Core.Common;

/// <summary>A page request for an admin list: 1-based page, page size, search text and sort.</summary>
public sealed record PagedQuery
{
    public const int DefaultPageSize = 20;

    public int Page { get; init; } = 1;

    public int PageSize { get; init; } = DefaultPageSize;

    public string? Search { get; init; }

    public string? Sort { get; init; }

    public bool SortDescending { get; init; }

    /// <summary>
    /// Brings the page to at least 1 and the page size into 1..<paramref name="maxPageSize"/>
    /// (a size below 1 takes the default), so callers can page with it directly.
    /// </summary>
    public PagedQuery Normalize(int maxPageSize)
    {
        var size = PageSize < 1 ? DefaultPageSize : PageSize;
        return this with
        {
            Page = Math.Max(1, Page),
            PageSize = Math.Min(size, Math.Max(1, maxPageSize))
        };
    }
}
