namespace Zenvavel.Framework.Core.Common;

/// <summary>One page of a list together with the total count of the whole list.</summary>
public sealed class PagedResult<T>
{
    public PagedResult(IEnumerable<T> items, int page, int pageSize, int totalCount)
    {
        Items = items as IReadOnlyList<T> ?? items.ToList();
        Page = page;
        PageSize = pageSize;
        TotalCount = totalCount;
    }

    public IReadOnlyList<T> Items { get; }

    public int Page { get; }

    public int PageSize { get; }

    public int TotalCount { get; }

    public int TotalPages => PageSize <= 0 ? 0 : (int)Math.Ceiling(TotalCount / (double)PageSize);

    public bool HasPrevious => Page > 1;

    public bool HasNext => Page < TotalPages;
}
