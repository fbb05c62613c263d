/*
 * Picks URL slugs for post translations. NormalizeBase turns a requested slug, or the title when
 * none is given, into a capped base. CreateUniqueAsync then fits that base to the post type's
 * route prefix and appends "-2", "-3" and so on until the slug is free. A slug counts as free only
 * if no other post of the same type and culture uses it and the content route service accepts the
 * full prefixed path.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

public sealed class PostSlugService(PlatformDbContext dbContext, IContentRouteService routes)
{
    public string NormalizeBase(string? requestedSlug, string title)
    {
        var value = Slug.Generate(string.IsNullOrWhiteSpace(requestedSlug) ? title : requestedSlug);
        // Cut at 390 characters, then drop trailing hyphens so a cut at a word separator does not
        // leave a dangling "-".
        return value.Length > 390 ? value[..390].TrimEnd('-') : value;
    }

    public async Task<string> CreateUniqueAsync(
        string postType,
        string routePrefix,
        string culture,
        string slugBase,
        Guid? excludingPostId,
        CancellationToken cancellationToken = default)
    {
        // Keeps prefix, slash and slug within 400 characters. For example, prefix "blog" (4)
        // leaves 395.
        var maxLength = 399 - routePrefix.Length;
        if (maxLength < 1) throw new InvalidOperationException("The post type route prefix leaves no room for a slug.");
        slugBase = TrimToLength(slugBase, maxLength);
        // One query loads the base and every "base-…" slug in this post type and culture, skipping
        // the post being edited, so the suffix loop below can test candidates in memory.
        var conflicts = await dbContext.Set<PostTranslation>()
            .AsNoTracking()
            .Join(dbContext.Set<Post>().AsNoTracking(), translation => translation.PostId, post => post.Id,
                (translation, post) => new { translation, post })
            .Where(item => item.post.PostType == postType && item.translation.Culture == culture
                && (item.translation.Slug == slugBase || item.translation.Slug.StartsWith(slugBase + "-"))
                && (excludingPostId == null || item.post.Id != excludingPostId))
            .Select(item => item.translation.Slug)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var used = conflicts.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The plain base is kept only when no post uses it and the route service also reports the
        // prefixed path as available.
        if (!used.Contains(slugBase) && await IsPublicRouteAvailableAsync(routePrefix, culture, slugBase, excludingPostId, cancellationToken).ConfigureAwait(false))
            return slugBase;
        // Unbounded: the loop ends only when a candidate passes both checks.
        for (var suffix = 2; ; suffix++)
        {
            var marker = $"-{suffix}";
            // The base is shortened to make room for the marker. With maxLength 395 and suffix 10,
            // "-10" takes 3, so the base is cut to 392.
            var candidate = TrimToLength(slugBase, maxLength - marker.Length) + marker;
            if (!used.Contains(candidate) && await IsPublicRouteAvailableAsync(routePrefix, culture, candidate, excludingPostId, cancellationToken).ConfigureAwait(false))
                return candidate;
        }
    }

    private Task<bool> IsPublicRouteAvailableAsync(string routePrefix, string culture, string slug, Guid? excludingPostId, CancellationToken cancellationToken)
        => routes.IsSlugAvailableAsync(culture, $"{routePrefix}/{slug}", excludingPostId, cancellationToken);

    private static string TrimToLength(string value, int maxLength)
        => value.Length > maxLength ? value[..maxLength].TrimEnd('-') : value;
}
