namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>The page an archive shows and its neighbours, after clamping the requested page.</summary>
public sealed record PostArchivePaginationRange(int CurrentPage, int TotalPages)
{
    public bool HasPreviousPage => CurrentPage > 1;

    public bool HasNextPage => CurrentPage < TotalPages;

    public int PreviousPage => CurrentPage - 1;

    public int NextPage => CurrentPage + 1;
}

/// <summary>
/// Clamps a requested archive page to 1..min(total pages, maxPage). An empty archive still has one
/// page, so page 1 is always valid.
/// </summary>
public sealed class PostArchivePaginationCalculator(int pageSize, int maxPage)
{
    public PostArchivePaginationRange Calculate(int requestedPage, int totalItems)
    {
        var totalPages = Math.Clamp((int)((Math.Max(0L, totalItems) + pageSize - 1) / pageSize), 1, maxPage);
        return new PostArchivePaginationRange(Math.Clamp(requestedPage, 1, totalPages), totalPages);
    }
}
