/*
 * Lists the current site's layout parts from one cached list, which is built from the database on
 * a miss and shared by both lookups. Filtering and searching happen in memory on that list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

internal sealed class SiteLayoutPartCatalog(PlatformDbContext dbContext, HybridCache cache, ISiteContext siteContext) : ISiteLayoutPartCatalog
{
    public async Task<IReadOnlyList<SiteLayoutPartOption>> ListAsync(
        SiteLayoutPartKind? kind = null,
        CancellationToken cancellationToken = default)
    {
        var all = await GetAllAsync(cancellationToken).ConfigureAwait(false);
        // With no kind, the cached list itself is returned. Otherwise, a new filtered list keeps
        // the kind-then-name order.
        return kind is null ? all : [.. all.Where(option => option.Kind == kind)];
    }

    /// <summary>
    /// A linear search of the cached list that returns null when no part has the id.
    /// </summary>
    public async Task<SiteLayoutPartOption?> FindAsync(Guid id, CancellationToken cancellationToken = default)
        => (await GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(option => option.Id == id);

    /// <summary>
    /// Holds one entry per site, tagged layout-parts for invalidation. The query runs untracked,
    /// projects only id, kind and name, and orders by kind then name.
    /// </summary>
    private async Task<List<SiteLayoutPartOption>> GetAllAsync(CancellationToken cancellationToken)
        => await cache.GetOrCreateAsync(
            SiteCacheKey.For(siteContext, "zenvavel:page-builder:layout-parts"),
            dbContext,
            static async (context, ct) => await context.Set<Domain.LayoutPart>()
                .AsNoTracking()
                .OrderBy(part => part.Kind)
                .ThenBy(part => part.Name)
                .Select(part => new SiteLayoutPartOption(part.Id, part.Kind, part.Name))
                .ToListAsync(ct).ConfigureAwait(false),
            tags: ["layout-parts"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
}
