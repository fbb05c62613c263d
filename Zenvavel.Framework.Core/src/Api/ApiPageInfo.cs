namespace Zenvavel.Framework.Core.Api;

/// <summary>Where a page sits in a paged list.</summary>
public sealed record ApiPageInfo(int Page, int PageSize, long TotalItems)
{
    /// <summary>The number of pages; zero for an empty list or a page size below 1.</summary>
    public int TotalPages => PageSize < 1 ? 0 : (int)Math.Ceiling(TotalItems / (double)PageSize);
}
