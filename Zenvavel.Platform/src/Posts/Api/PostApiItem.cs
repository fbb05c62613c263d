/*
 * Serves a public, read-only, paged list of published posts in the request's culture, optionally
 * filtered by post type. Each post is returned as a PostApiItem, together with page info.
 */
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Platform.Features.Posts.Api;

public sealed record PostApiItem(
    Guid Id,
    string PostType,
    string Title,
    string Slug,
    string? Excerpt,
    bool IsSticky,
    DateTimeOffset? PublishedOnUtc);

/// <summary>Read-only public content API.</summary>
[ZenvavelApiGroup("core")]
[Route("api/core/posts")]
public sealed class PostsApiController(PlatformDbContext dbContext) : ZenvavelApiControllerBase
{
    [HttpGet("")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<PostApiItem>>), StatusCodes.Status200OK)]
    public async Task<IActionResult> List(
        [FromQuery] string? postType,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        page = NormalizePage(page);
        // Page size defaults to 20 and is capped at 100 through NormalizePageSize.
        pageSize = NormalizePageSize(pageSize, 20, max: 100);
        var culture = CurrentCulture;

        var query = dbContext.Set<Post>()
            .AsNoTracking()
            .Where(post => post.Status == PostStatus.Published && post.Visibility == PostVisibility.Public);
        if (!string.IsNullOrWhiteSpace(postType))
        {
            query = query.Where(post => post.PostType == postType);
        }

        // The count is taken before paging, so the page info carries the full total.
        var total = await query.LongCountAsync(cancellationToken);
        // Sticky posts come first, then the newest, and page 3 with size 20 skips 40 posts.
        // SelectMany joins each post to its translation in the current culture, so a post without
        // one is dropped from the page but still counted in total.
        var items = await query
            .OrderByDescending(post => post.IsSticky)
            .ThenByDescending(post => post.PublishedOnUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .SelectMany(post => post.Translations.Where(translation => translation.Culture == culture),
                (post, translation) => new PostApiItem(
                    post.Id, post.PostType, translation.Title, translation.Slug, translation.Excerpt,
                    post.IsSticky, post.PublishedOnUtc))
            .ToListAsync(cancellationToken);

        return ApiOk<IReadOnlyList<PostApiItem>>(items, new ApiPageInfo(page, pageSize, total));
    }
}
