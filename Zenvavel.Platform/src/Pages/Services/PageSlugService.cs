/*
 * Turns a requested slug or a title into a Page route slug, then finds a free variant of it for
 * one culture. NormalizeBase only shapes the text. CreateUniqueAsync checks the Page translations
 * and the shared route service, appending -2, -3 and so on until a candidate passes both checks.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// Produces canonical Page route slugs.
/// </summary>
public sealed class PageSlugService
{
    private readonly PlatformDbContext db;
    private readonly IContentRouteService route;

    public PageSlugService(PlatformDbContext dbContext, IContentRouteService routes)
    {
        db = dbContext;
        route = routes;
    }

    /// <summary>
    /// Normalizes requested slug/title into the Page route base without checking uniqueness.
    /// </summary>
    public string NormalizeBase(string requestedSlug, string title)
    {
        // A blank or whitespace-only requested slug falls back to the title.
        var slug = Slug.Generate(string.IsNullOrWhiteSpace(requestedSlug) ? title : requestedSlug);
        if (string.IsNullOrEmpty(slug))
        {
            // An empty generated slug gets a fixed base, so callers never receive an empty string.
            slug = "page";
        }

        if (slug.Length > 390)
        {
            // The 390 cap sits below the 399 limit that CreateUniqueAsync applies, and removing
            // trailing hyphens can make the result shorter.
            return slug[..390].TrimEnd('-');
        }

        return slug;
    }

    /// <summary>
    /// Creates a unique Page slug for a culture, checking the shared route index.
    /// </summary>
    public async Task<string> CreateUniqueAsync(
        string culture,
        string slugBase,
        Guid? excludingPageId,
        CancellationToken cancellationToken = default)
    {
        slugBase = TrimToLength(slugBase, 399);

        // One query loads the base and every base-prefixed slug, skipping the excluded page. Loose
        // matches such as base-about are harmless because they never equal a candidate.
        var existing = await db.Set<Zenvavel.Platform.Features.Pages.Domain.PageTranslation>()
            .AsNoTracking()
            .Where(translation => translation.Culture == culture &&
                                  (translation.Slug == slugBase || translation.Slug.StartsWith(slugBase + "-")) &&
                                  (excludingPageId == null || translation.PageId != excludingPageId))
            .Select(translation => translation.Slug)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Case is ignored, so Home blocks home.
        var unavailable = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!unavailable.Contains(slugBase) &&
            await route.IsSlugAvailableAsync(culture, slugBase, excludingPageId, cancellationToken).ConfigureAwait(false))
        {
            return slugBase;
        }

        // The loop has no upper bound and ends only when a candidate is accepted.
        for (var suffix = 2; ; suffix++)
        {
            var marker = "-" + suffix;
            // With a 399-character base and suffix 2, the base is cut to 397 so the candidate
            // stays at 399.
            var candidate = TrimToLength(slugBase, 399 - marker.Length) + marker;
            if (!unavailable.Contains(candidate) &&
                await route.IsSlugAvailableAsync(culture, candidate, excludingPageId, cancellationToken).ConfigureAwait(false))
            {
                return candidate;
            }
        }
    }

    private static string TrimToLength(string value, int maxLength)
    {
        return value.Length > maxLength ? value[..maxLength].TrimEnd('-') : value;
    }
}
