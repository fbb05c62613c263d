/*
 * Supplies published, public pages as menu entries under the source type "page": it lists
 * candidates for picking and later turns chosen page ids into link targets. GetRecentAsync and
 * SearchAsync share one query over pages joined to their translations in the current culture,
 * newest first, optionally filtered by title. ResolveAsync instead reads active content routes and
 * translations for a given culture and builds each link from a route's slug.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// The culture context supplies the culture for candidate queries and builds content paths when
/// resolving.
/// </summary>
internal sealed class PageMenuItemSourceProvider(PlatformDbContext dbContext, ICultureContext cultureContext) : IMenuItemSourceProvider
{
    public string SourceType => "page";

    public string DisplayName => "برگه‌ها";

    public string Group => "محتوا";

    public int Order => 20;

    public Task<IReadOnlyList<MenuItemCandidate>> GetRecentAsync(int take, CancellationToken cancellationToken = default)
        => QueryAsync(null, take, cancellationToken);

    public Task<IReadOnlyList<MenuItemCandidate>> SearchAsync(string? term, int take, CancellationToken cancellationToken = default)
        => QueryAsync(term, take, cancellationToken);

    private async Task<IReadOnlyList<MenuItemCandidate>> QueryAsync(string? term, int take, CancellationToken cancellationToken)
    {
        var culture = cultureContext.CurrentCulture;
        // The join with translations keeps only pages that have a translation in this culture, so
        // a page without one never appears as a candidate.
        var query = dbContext.Set<Page>()
            .AsNoTracking()
            .Where(page => page.Status == PageStatus.Published
                && page.Visibility == PageVisibility.Public)
            .SelectMany(page => page.Translations, (page, translation) => new { page, translation })
            .Where(item => item.translation.Culture == culture)
            .Select(item => new
            {
                Id = item.page.Id,
                Title = item.translation.Title,
                PublishedOnUtc = item.page.PublishedOnUtc
            });

        // A null, empty or whitespace term leaves the query unfiltered, so search then returns the
        // same rows as the recent list.
        if (!string.IsNullOrWhiteSpace(term))
        {
            var needle = term.Trim();
            query = query.Where(row => row.Title.Contains(needle));
        }

        var rows = await query
            .OrderByDescending(row => row.PublishedOnUtc)
            .Take(Math.Clamp(take, 1, 100))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Candidates carry the page id and translated title, and the third argument is always null
        // here.
        return [.. rows.Select(row => new MenuItemCandidate(row.Id, row.Title, null))];
    }

    public async Task<IReadOnlyDictionary<Guid, MenuLinkTarget>> ResolveAsync(IReadOnlyCollection<Guid> objectIds, string culture, CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<Guid, MenuLinkTarget>();
        // An empty id set returns an empty map without querying the database.
        if (objectIds.Count == 0)
        {
            return result;
        }

        var ids = objectIds.Distinct().ToList();
        var routes = await dbContext.Set<ContentRoute>()
            .AsNoTracking()
            .Where(route => route.IsActive
                && route.EntityType == "page"
                && route.Culture == culture
                && ids.Contains(route.EntityId))
            .Select(route => new { route.EntityId, route.Slug })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var titles = await dbContext.Set<PageTranslation>()
            .AsNoTracking()
            .Where(translation => translation.Culture == culture && ids.Contains(translation.PageId))
            .Select(translation => new { translation.PageId, translation.Title })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var titleMap = titles.ToDictionary(row => row.PageId, row => row.Title);

        // Entries exist only for ids with an active page route in this culture, and other ids are
        // absent from the result.
        foreach (var route in routes)
        {
            result[route.EntityId] = new MenuLinkTarget(
                titleMap.GetValueOrDefault(route.EntityId) ?? string.Empty,
                cultureContext.BuildContentPath(culture, route.Slug),
                true);
        }

        return result;
    }
}
