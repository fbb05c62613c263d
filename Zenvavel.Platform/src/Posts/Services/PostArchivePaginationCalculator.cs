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
/// Clamps a requested archive page to 1..maxPage, keeping a page past the last so the archive answers
/// it with 404. An empty archive still has one page, and any page asked of it shows page 1.
/// </summary>
public sealed class PostArchivePaginationCalculator(int pageSize, int maxPage)
{
    public PostArchivePaginationRange Calculate(int requestedPage, int totalItems)
    {
        var totalPages = Math.Clamp((int)((Math.Max(0L, totalItems) + pageSize - 1) / pageSize), 1, maxPage);
        return new PostArchivePaginationRange(Math.Clamp(requestedPage, 1, totalItems > 0 ? maxPage : 1), totalPages);
    }
}
