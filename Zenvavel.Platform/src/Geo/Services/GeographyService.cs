/*
 * Reads geographic regions from the database as GeographicRegionInfo projections and caches
 * single-region lookups and fixed list queries in a HybridCache under keys prefixed
 * "zenvavel:geo:". Cached calls go through GetOrCreateAsync, whose factory runs only on a cache
 * miss and receives the DbContext through a state tuple so the lambda can be static. Roots,
 * children, countries, provinces and cities all funnel into GetListAsync, which builds one
 * filtered, name-sorted query. SearchAsync skips the cache and queries the database directly with
 * a clamped result count. Every query here is read-only (AsNoTracking) and shares Project for the
 * column mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Geography;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Geo.Domain;

namespace Zenvavel.Platform.Features.Geo.Services;

public sealed class GeographyService(
    PlatformDbContext dbContext,
    HybridCache cache) : IGeographyService
{
    /// <summary>
    /// Entries last 12 hours in the shared cache tier and 1 hour in each process's local memory,
    /// and nothing in this class removes them early.
    /// </summary>
    private static readonly HybridCacheEntryOptions CacheOptions = new()
    {
        Expiration = TimeSpan.FromHours(12),
        LocalCacheExpiration = TimeSpan.FromHours(1)
    };

    private readonly PlatformDbContext _dbContext = dbContext;
    private readonly HybridCache _cache = cache;

    public async Task<GeographicRegionInfo?> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // The key formats the id with "N", which gives 32 hex digits without hyphens, so each id
        // maps to exactly one key.
        return await _cache.GetOrCreateAsync(
            $"zenvavel:geo:id:{id:N}",
            (_dbContext, id),
            static async (state, ct) => await Project(state.Item1.Set<GeographicRegion>()
                    .AsNoTracking()
                    .Where(region => region.Id == state.id))
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false),
            CacheOptions,
            cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<GeographicRegionInfo?> GetBySourceIdAsync(
        int sourceId,
        CancellationToken cancellationToken = default)
    {
        // The query has no ordering, so if several regions share a SourceId, which one is returned
        // and cached is not fixed.
        return await _cache.GetOrCreateAsync(
            $"zenvavel:geo:source:{sourceId}",
            (_dbContext, sourceId),
            static async (state, ct) => await Project(state.Item1.Set<GeographicRegion>()
                    .AsNoTracking()
                    .Where(region => region.SourceId == state.sourceId))
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false),
            CacheOptions,
            cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GeographicRegionInfo>> GetRootsAsync(
        CancellationToken cancellationToken = default)
    {
        // Because rootsOnly is true, GetListAsync filters on a null ParentId, and the null
        // parentId passed here plays no part.
        return await GetListAsync(
                cacheKey: "roots",
                parentId: null,
                type: null,
                rootsOnly: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GeographicRegionInfo>> GetChildrenAsync(
        Guid parentId,
        CancellationToken cancellationToken = default)
    {
        return await GetListAsync(
                cacheKey: $"children:{parentId:N}",
                parentId: parentId,
                type: null,
                rootsOnly: false,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GeographicRegionInfo>> GetCountriesAsync(
        Guid? continentId = null,
        CancellationToken cancellationToken = default)
    {
        // With no continentId the key becomes "countries:all" and no parent filter is applied, so
        // countries under any parent are returned together.
        return await GetListAsync(
                cacheKey: $"countries:{continentId?.ToString("N") ?? "all"}",
                parentId: continentId,
                type: GeographicRegionType.Country,
                rootsOnly: false,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GeographicRegionInfo>> GetProvincesAsync(
        Guid countryId,
        CancellationToken cancellationToken = default)
    {
        return await GetListAsync(
                cacheKey: $"provinces:{countryId:N}",
                parentId: countryId,
                type: GeographicRegionType.Province,
                rootsOnly: false,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GeographicRegionInfo>> GetCitiesAsync(
        Guid provinceId,
        CancellationToken cancellationToken = default)
    {
        return await GetListAsync(
                cacheKey: $"cities:{provinceId:N}",
                parentId: provinceId,
                type: GeographicRegionType.City,
                rootsOnly: false,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GeographicRegionInfo>> SearchAsync(
        string? term,
        GeographicRegionType? type = null,
        Guid? parentId = null,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace term returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(term))
        {
            return [];
        }

        var normalizedTerm = term.Trim();
        // Keeps the row count between 1 and 100, so 0 becomes 1, 500 becomes 100, and the default
        // 50 is unchanged.
        var normalizedTake = Math.Clamp(take, 1, 100);
        var query = _dbContext.Set<GeographicRegion>().AsNoTracking();

        if (type is { } regionType)
        {
            query = query.Where(region => region.Type == regionType);
        }

        if (parentId is { } parent)
        {
            query = query.Where(region => region.ParentId == parent);
        }

        // Sorting by Name and then SourceId gives rows with the same name a stable order before
        // Take cuts the list. Under EF Core, Contains becomes SQL, so case sensitivity follows the
        // database collation.
        return await Project(query
                .Where(region => region.Name.Contains(normalizedTerm) || region.LatinName.Contains(normalizedTerm))
                .OrderBy(region => region.Name)
                .ThenBy(region => region.SourceId)
                .Take(normalizedTake))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The cache key alone identifies the entry, and the state tuple is not part of it, so every
    /// caller must encode its full filter combination in cacheKey. Otherwise, different filters
    /// would share one cached list.
    /// </summary>
    private async Task<IReadOnlyList<GeographicRegionInfo>> GetListAsync(
        string cacheKey,
        Guid? parentId,
        GeographicRegionType? type,
        bool rootsOnly,
        CancellationToken cancellationToken)
    {
        return await _cache.GetOrCreateAsync(
            $"zenvavel:geo:{cacheKey}",
            (_dbContext, parentId, type, rootsOnly),
            static async (state, ct) =>
            {
                var query = state.Item1.Set<GeographicRegion>().AsNoTracking();

                // rootsOnly takes priority over parentId. When neither is set, no parent filter is
                // applied at all.
                if (state.rootsOnly)
                {
                    query = query.Where(region => region.ParentId == null);
                }
                else if (state.parentId.HasValue)
                {
                    query = query.Where(region => region.ParentId == state.parentId);
                }

                if (state.type is { } regionType)
                {
                    query = query.Where(region => region.Type == regionType);
                }

                // Results are materialized into an array, which satisfies IReadOnlyList and is the
                // value stored in the cache.
                return await Project(query
                        .OrderBy(region => region.Name)
                        .ThenBy(region => region.SourceId))
                    .ToArrayAsync(ct)
                    .ConfigureAwait(false);
            },
            CacheOptions,
            cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The Select stays inside the IQueryable, so EF translates it into SQL that reads only these
    /// seven columns instead of loading full entities.
    /// </summary>
    private static IQueryable<GeographicRegionInfo> Project(IQueryable<GeographicRegion> query)
    {
        return query.Select(region => new GeographicRegionInfo(
            region.Id,
            region.SourceId,
            region.ParentId,
            region.Type,
            region.Code,
            region.Name,
            region.LatinName));
    }
}
