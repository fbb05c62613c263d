/*
 * Maps content entities to public slugs per culture, stored as ContentRoute rows, and resolves
 * slugs back to entities through a site-scoped hybrid cache. Writes normalize the slug, reject
 * active paths that a reserved-path provider claims, and save through the shared DbContext. After
 * saving, they evict every entry tagged for routes and redirects. When an existing route's slug
 * changes, a permanent redirect from the old path to the new one is staged in the same save. Other
 * reads query the database untracked and bypass the cache.
 */
using System.Text.Json;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Caching.Hybrid;

namespace Zenvavel.Platform.Content.Services;

internal sealed class ContentRouteService : IContentRouteService
{
    private readonly PlatformDbContext _dbContext;
    private readonly HybridCache _cache;
    private readonly ISiteContext _siteContext;
    private readonly IEnumerable<IReservedContentPathProvider> _reservedPathProviders;
    /// <summary>
    /// Both tags are evicted after each successful route write; within this class only RoutesTag is
    /// attached to entries, by ResolveAsync.
    /// </summary>
    internal const string RoutesTag = "zenvavel-content-routes";
    internal const string RedirectsTag = "zenvavel-redirects";
    public ContentRouteService(PlatformDbContext dbContext, HybridCache cache, ISiteContext siteContext, IEnumerable<IReservedContentPathProvider> reservedPathProviders)
    {
        _dbContext = dbContext;
        _cache = cache;
        _siteContext = siteContext;
        _reservedPathProviders = reservedPathProviders;
    }

    public async Task UpsertRouteAsync(string entityType, Guid entityId, string culture, string slug, bool isActive, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(entityType);
        slug = Normalize(slug);
        // The reserved check applies only when activating, so an inactive route may keep a slug
        // that is now reserved.
        if (isActive && IsReserved(slug))
            throw new InvalidOperationException($"The public path '{slug}' is reserved by a feature route.");

        var routes = _dbContext.Set<ContentRoute>();
        // Sorting by IsActive descending picks the active row first when several rows share entity
        // and culture, so an inactive row is reused only if no active one exists.
        var current = await routes
            .Where(route => route.EntityType == entityType && route.EntityId == entityId && route.Culture == culture)
            .OrderByDescending(route => route.IsActive)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (current is null)
        {
            routes.Add(new ContentRoute { EntityType = entityType, EntityId = entityId, Culture = culture, Slug = slug, IsActive = isActive });
        }
        else
        {
            // Ordinal comparison means a case-only change such as "About" to "about" still updates
            // the slug, but AddRedirectAsync then skips the redirect because it compares
            // case-insensitively.
            if (!string.Equals(current.Slug, slug, StringComparison.Ordinal))
            {
                await AddRedirectAsync("/" + current.Slug, "/" + slug, cancellationToken).ConfigureAwait(false);
                current.Slug = slug;
            }
            current.IsActive = isActive;
        }

        // One save commits the route and any redirect rule changes together, and the cache is
        // cleared only after it succeeds.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task DeactivateRoutesAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
        => DeactivateRoutesAsync(entityType, [entityId], cancellationToken);

    public async Task DeactivateRoutesAsync(string entityType, IReadOnlyCollection<Guid> entityIds, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entityType);
        ArgumentNullException.ThrowIfNull(entityIds);
        // Duplicates are dropped before the limit check, so 600 entries holding 450 distinct ids
        // are accepted.
        var ids = entityIds.Distinct().ToList();
        if (ids.Count > 500) throw new ArgumentOutOfRangeException(nameof(entityIds), "At most 500 content routes can be deactivated in one request.");
        if (ids.Count == 0) return;
        var routes = await _dbContext.Set<ContentRoute>()
            .Where(route => route.EntityType == entityType && ids.Contains(route.EntityId) && route.IsActive)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // When nothing active matched, no save runs and the cache is left alone.
        if (routes.Count == 0) return;
        foreach (var route in routes) route.IsActive = false;
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ResolvedRoute?> ResolveAsync(string culture, string slug, CancellationToken cancellationToken = default)
    {
        slug = Normalize(slug);
        // The key combines the site from SiteCacheKey with the culture and normalized slug, so
        // "/about/" and "about" share one entry. The static factory receives the DbContext through
        // the state tuple rather than capturing it. Entries stay until the next tag eviction.
        return await _cache.GetOrCreateAsync(
            SiteCacheKey.For(_siteContext, $"zenvavel:route:{culture}:{slug}"),
            (_dbContext, culture, slug),
            static async (state, ct) => await state._dbContext.Set<ContentRoute>()
                .AsNoTracking()
                .Where(route => route.IsActive && route.Culture == state.culture && route.Slug == state.slug)
                .Select(route => new ResolvedRoute(route.EntityType, route.EntityId))
                .FirstOrDefaultAsync(ct),
            tags: [RoutesTag],
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CultureSlug>> GetEntityRoutesAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(entityType);
        return await _dbContext.Set<ContentRoute>()
            .AsNoTracking()
            .Where(route => route.IsActive && route.EntityType == entityType && route.EntityId == entityId)
            .Select(route => new CultureSlug(route.Culture, route.Slug))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<bool> IsSlugAvailableAsync(string culture, string slug, Guid? excludingEntityId = null, CancellationToken cancellationToken = default)
    {
        slug = Normalize(slug);
        // Reserved paths count as taken in every culture.
        if (IsReserved(slug)) return false;
        return !await _dbContext.Set<ContentRoute>().AsNoTracking()
            .AnyAsync(route => route.IsActive && route.Culture == culture && route.Slug == slug
                && (excludingEntityId == null || route.EntityId != excludingEntityId), cancellationToken)
            .ConfigureAwait(false);
    }

    private bool IsReserved(string normalizedPath) => _reservedPathProviders.Any(provider => provider.IsReserved(normalizedPath));

    private async Task AddRedirectAsync(string fromPath, string toPath, CancellationToken cancellationToken)
    {
        // Both paths arrive with a leading slash from UpsertRouteAsync.
        if (string.Equals(fromPath, toPath, StringComparison.OrdinalIgnoreCase))
            return;

        var rules = _dbContext.Set<RedirectRule>();
        // An existing rule from the old path is repointed rather than duplicated, keeping at most
        // one rule per FromPath from this method.
        var existingTarget = await rules
            .FirstOrDefaultAsync(rule => rule.FromPath == fromPath, cancellationToken)
            .ConfigureAwait(false);
        if (existingTarget is null)
            rules.Add(new RedirectRule { FromPath = fromPath, ToPath = toPath, IsPermanent = true });
        else
            existingTarget.ToPath = toPath;

        // Dropping any rule that starts at the new path prevents a loop: after renaming a to b,
        // renaming back adds /b to /a and removes /a to /b.
        var reversedSource = await rules
            .FirstOrDefaultAsync(rule => rule.FromPath == toPath, cancellationToken)
            .ConfigureAwait(false);
        if (reversedSource is not null)
            rules.Remove(reversedSource);
    }

    private async Task InvalidateAsync(CancellationToken cancellationToken)
    {
        await _cache.RemoveByTagAsync(RoutesTag, cancellationToken).ConfigureAwait(false);
        await _cache.RemoveByTagAsync(RedirectsTag, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null becomes empty; whitespace is trimmed, then any leading and trailing slashes, so "
    /// /docs/intro/ " becomes "docs/intro" while inner slashes and case are kept.
    /// </summary>
    private static string Normalize(string slug) => (slug ?? string.Empty).Trim().Trim('/');
}
