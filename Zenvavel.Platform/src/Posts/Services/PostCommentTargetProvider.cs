/*
 * Resolves posts into comment targets for a requested culture. The single-item lookup routes
 * through the batch lookup, which reads the needed post columns and at most one matching
 * translation in one untracked query. It then builds each target's title, culture-specific path,
 * comment permission and visibility flag from the row and the post type registry.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>为评论目标提供文章信息。</summary>
public sealed class PostCommentTargetProvider(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes) : IContentCommentTargetProvider
{
    /// <summary>
    /// The content type key stamped on every target this provider builds.
    /// </summary>
    public string ContentType => "post";

    public async Task<ContentCommentTarget?> FindAsync(
        Guid contentId,
        string culture,
        CancellationToken cancellationToken = default)
    {
        // A single-id batch; the dictionary yields null when the id is empty or no post matches.
        var found = await FindManyAsync([contentId], culture, cancellationToken).ConfigureAwait(false);
        return found.GetValueOrDefault(contentId);
    }

    public async Task<IReadOnlyDictionary<Guid, ContentCommentTarget>> FindManyAsync(
        IReadOnlyCollection<Guid> contentIds,
        string culture,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contentIds);
        // Empty ids are dropped and duplicates merged, so an all-empty input returns an empty map
        // without querying.
        var ids = contentIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<Guid, ContentCommentTarget>();

        // The translation is matched by exact culture string and is null when that culture has
        // none.
        var rows = await dbContext.Set<Post>()
            .AsNoTracking()
            .Where(post => ids.Contains(post.Id))
            .Select(post => new
            {
                post.Id,
                post.PostType,
                post.AllowComments,
                post.Status,
                post.Visibility,
                post.PublishedOnUtc,
                Translation = post.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => new { translation.Title, translation.Slug })
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Posts with no translation get an empty title and, with a prefix of "posts", a path of
        // "posts/". The target counts as visible only when it is published, has a publish date and
        // is not private.
        return rows.ToDictionary(
            row => row.Id,
            row => new ContentCommentTarget(
                row.Id,
                ContentType,
                row.Translation?.Title ?? string.Empty,
                cultureContext.BuildContentPath(
                    culture,
                    $"{postTypes.Find(row.PostType)?.RoutePrefix ?? "posts"}/{row.Translation?.Slug}"),
                row.AllowComments,
                row.Status == PostStatus.Published && row.PublishedOnUtc.HasValue &&
                row.Visibility != PostVisibility.Private,
                row.PublishedOnUtc,
                row.Translation is not null));
    }
}
