/*
 * Lists the indexable translations of published, public pages as sitemap entries, along with a
 * matching count. CountAsync and GetNodesAsync both call IsEnabledAsync first, so a site setting
 * can switch the whole section off. GetNodesAsync reads one page of translation rows, then queries
 * every indexable translation of those same pages to build per-page alternate links. All paths
 * come from the culture context, built from a translation's culture and slug.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Services;

internal sealed class PagesSitemapProvider : ISitemapProvider
{
    private readonly PlatformDbContext dbContext;

    private readonly ICultureContext cultureContext;

    private readonly ISiteSeoSettingsProvider? _settings;

    public PagesSitemapProvider(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        IEnumerable<ISiteSeoSettingsProvider> settingsProviders
    )
    {
        this.dbContext = dbContext;
        this.cultureContext = cultureContext;
        // Settings providers are optional, so only the first registered one is used; with none
        // registered, the section counts as enabled.
        _settings = settingsProviders.FirstOrDefault();
    }

    /// <summary>
    /// This fixed key names the section this provider supplies to the sitemap.
    /// </summary>
    public string Key => "pages";

    /// <summary>
    /// Returns 0 when the section is disabled. Otherwise it counts translation rows, so a page with
    /// three indexable translations adds 3.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsEnabledAsync(cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        // The filters must match GetNodesAsync exactly so the count agrees with the batches. The
        // count is per indexable translation, not per page.
        return await dbContext
            .Set<Page>()
            .AsNoTracking()
            .Where(page =>
                page.Status == PageStatus.Published
                && page.Visibility == PageVisibility.Public
            )
            .SelectMany(page => page.Translations, (page, translation) => new { page, translation })
            .Where(row => !row.translation.Seo.NoIndex && !row.translation.Seo.ExcludeFromSitemap)
            .Select(row => row.translation.Id)
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an empty list when the section is disabled or the skip runs past the end. A negative
    /// skip is treated as 0.
    /// </summary>
    public async Task<IReadOnlyList<SitemapNode>> GetNodesAsync(
        int skip,
        int take,
        CancellationToken cancellationToken = default
    )
    {
        if (!await IsEnabledAsync(cancellationToken).ConfigureAwait(false))
        {
            return Array.Empty<SitemapNode>();
        }

        // A zero or negative take still returns one row, and any take is capped at 50000.
        var safeTake = Math.Clamp(take, 1, 50000);

        // Ordering by page id and then by culture gives every row a fixed position. Without it,
        // consecutive Skip/Take batches could repeat or drop translations.
        var rows = await dbContext
            .Set<Page>()
            .AsNoTracking()
            .Where(page =>
                page.Status == PageStatus.Published
                && page.Visibility == PageVisibility.Public
            )
            .SelectMany(page => page.Translations, (page, translation) => new { page, translation })
            .Where(row => !row.translation.Seo.NoIndex && !row.translation.Seo.ExcludeFromSitemap)
            .OrderBy(row => row.page.Id)
            .ThenBy(row => row.translation.Culture)
            .Select(row => new
            {
                row.page.Id,
                row.translation.Culture,
                row.translation.Slug,
                row.page.ModifiedOnUtc,
                row.page.PublishedOnUtc,
                row.translation.Seo.SitemapChangeFrequency,
                row.translation.Seo.SitemapPriority,
            })
            .Skip(Math.Max(0, skip))
            .Take(safeTake)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (rows.Count == 0)
        {
            return Array.Empty<SitemapNode>();
        }

        // A page's translations can fall across two batches, so alternates are loaded separately
        // for every indexable translation of the pages in this batch.
        var pageIds = rows.Select(row => row.Id).Distinct().ToList();

        // This query has no Skip or Take, so it returns all qualifying translations of the batch's
        // pages. It applies the same status, visibility and SEO filters, so a culture excluded
        // from the sitemap never appears as an alternate.
        var alternateRows = await dbContext
            .Set<Page>()
            .AsNoTracking()
            .Where(page =>
                pageIds.Contains(page.Id)
                && page.Status == PageStatus.Published
                && page.Visibility == PageVisibility.Public
            )
            .SelectMany(page => page.Translations, (page, translation) => new { page, translation })
            .Where(row => !row.translation.Seo.NoIndex && !row.translation.Seo.ExcludeFromSitemap)
            .Select(row => new
            {
                row.page.Id,
                row.translation.Culture,
                row.translation.Slug,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each page's alternate list includes the node's own culture.
        var alternates = alternateRows
            .GroupBy(row => row.Id)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // The path for each alternate is built the same way as a node's own path, so
                    // the two agree for the same culture and slug.
                    var values = new List<SitemapAlternate>();
                    values.AddRange(
                        group.Select(item => new SitemapAlternate(
                            item.Culture,
                            cultureContext.BuildContentPath(item.Culture, item.Slug)
                        ))
                    );

                    return (IReadOnlyList<SitemapAlternate>)values;
                }
            );

        // LastModifiedUtc falls back to the publish time when the page has never been modified.
        // Priority is stored as a whole-number percentage, so 80 becomes 0.8 and a missing value
        // becomes 0.6. A missing change frequency becomes Weekly.
        var nodes = new List<SitemapNode>();
        nodes.AddRange(
            rows.Select(row => new SitemapNode(
                Path: cultureContext.BuildContentPath(row.Culture, row.Slug),
                LastModifiedUtc: row.ModifiedOnUtc ?? row.PublishedOnUtc,
                ChangeFrequency: row.SitemapChangeFrequency
                    ?? SitemapChangeFrequency.Weekly,
                Priority: (row.SitemapPriority ?? 60) / 100d,
                Alternates: alternates.GetValueOrDefault(row.Id)
            ))
        );

        return nodes;
    }

    /// <summary>
    /// When a provider is registered, the settings are fetched again on every call, so a change to
    /// IncludePagesInSitemap applies to the next count or batch.
    /// </summary>
    private async Task<bool> IsEnabledAsync(CancellationToken cancellationToken)
    {
        // No settings provider means pages are included.
        return _settings is null
            || (await _settings.GetAsync(cancellationToken).ConfigureAwait(false)).IncludePagesInSitemap;
    }
}
