/*
 * Looks up pages by id and turns each into a comment target for one culture, with its title,
 * localized path, comment permission, public visibility, publish time and whether a translation
 * exists. FindAsync sends a single id through FindManyAsync, which cleans the ids and runs one
 * untracked query that reads only the needed columns and the first translation in the culture.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// Resolves comment targets for localized public pages.
/// </summary>
public sealed class PageCommentTargetProvider : IContentCommentTargetProvider
{
    private readonly PlatformDbContext _dbContext;
    private readonly ICultureContext _cultureContext;

    /// <summary>
    /// Initializes a new <see cref="PageCommentTargetProvider"/>.
    /// </summary>
    public PageCommentTargetProvider(PlatformDbContext dbContext, ICultureContext cultureContext)
    {
        _dbContext = dbContext;
        _cultureContext = cultureContext;
    }

    /// <inheritdoc />
    public string ContentType => "page";

    /// <inheritdoc />
    public async Task<ContentCommentTarget?> FindAsync(Guid contentId, string culture, CancellationToken cancellationToken = default)
    {
        // An empty id, or one with no page, is missing from the batch result, so GetValueOrDefault
        // returns null.
        return (await FindManyAsync([contentId], culture, cancellationToken).ConfigureAwait(false)).GetValueOrDefault(contentId);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<Guid, ContentCommentTarget>> FindManyAsync(
        IReadOnlyCollection<Guid> contentIds,
        string culture,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contentIds);

        // Empty ids are dropped and duplicates removed; for example [a, a, Guid.Empty] becomes
        // [a].
        var ids = contentIds.Where(id => id != Guid.Empty).Distinct().ToList();
        // Skips the database query when no usable ids remain.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, ContentCommentTarget>();
        }

        // Ids with no matching page are left out of the result rather than mapped to null.
        var rows = await _dbContext.Set<Page>()
            .AsNoTracking()
            .Where(page => ids.Contains(page.Id))
            .Select(page => new
            {
                page.Id,
                page.AllowComments,
                page.Status,
                page.Visibility,
                page.PublishedOnUtc,
                Translation = page.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => new { translation.Title, translation.Slug })
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // A page with no translation in the culture still appears, with an empty title and a path
        // built from an empty slug. It counts as public only when published, with a publish time,
        // and not private.
        return rows.ToDictionary(
            row => row.Id,
            row => new ContentCommentTarget(
                row.Id,
                "page",
                row.Translation?.Title ?? string.Empty,
                _cultureContext.BuildContentPath(culture, row.Translation?.Slug ?? string.Empty),
                row.AllowComments,
                row.Status == PageStatus.Published && row.PublishedOnUtc.HasValue && row.Visibility != PageVisibility.Private,
                row.PublishedOnUtc,
                row.Translation is not null));
    }
}
