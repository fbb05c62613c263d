using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// Resolves the request user's effective permission set and answers permission checks.
/// <para>
/// Scoped, because it holds the current <see cref="HttpContext"/> and
/// <see cref="ICurrentUser"/> to evaluate the two-factor gate per check. The set itself is
/// cached process-wide, keyed by user: it depends only on who the user is and on
/// permission/role configuration, so one user's second request must not re-query. The
/// gate stays per-check — security beats caching, and the SuperAdmin fast path resolves
/// before any query.
/// </para>
/// <para>
/// Single-server assumption: the cache is <c>IMemoryCache</c>, invalidated through
/// <see cref="PermissionCacheSignal"/> on this process. A multi-instance deployment needs
/// a shared/distributed cache plus cross-node invalidation first.
/// </para>
/// </summary>
internal sealed class PermissionChecker(
    IHttpContextAccessor httpContextAccessor,
    ICurrentUser currentUser,
    PlatformDbContext dbContext,
    IMemoryCache cache,
    PermissionCacheSignal cacheSignal,
    TwoFactorPanelAccessGate panelAccessGate,
    ISiteContext siteContext,
    ISiteRoleResolver siteRoles) : IPermissionChecker
{
    /// <summary>
    /// One <see cref="PermissionCacheSignal"/> evicts everything, and most traffic is the account
    /// area for users who never open the panel — so an entry is bounded by time as well; a missed
    /// eviction then heals within this window instead of lasting for the process lifetime.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(20);

    private const string CacheKeyPrefix = "zenvavel:perm:eff:";

    public async Task<bool> IsGrantedAsync(string permission, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(permission);

        var principal = httpContextAccessor.HttpContext?.User;

        // Anonymous callers are refused before the two-factor gate or any query runs.
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return false;
        }

        // The two-factor gate is evaluated before any grant is considered.
        var access = await panelAccessGate.EvaluateAsync(principal, cancellationToken).ConfigureAwait(false);

        // A two-factor denial overrides every grant, including SuperAdmin, because the gate is
        // checked before the role.
        if (!access.IsAllowed)
        {
            return false;
        }

        // SuperAdmin holds every permission; no query is needed.
        if (principal.IsInRole("SuperAdmin"))
        {
            return true;
        }

        // An authenticated principal without a resolvable user id gets no grants instead of a
        // query for an empty id.
        if (currentUser.UserId is not { } userId)
        {
            return false;
        }

        // The set is keyed by user and site: grants at another site must not apply here.
        var effective = await GetEffectivePermissionsAsync(userId, cancellationToken)
            .ConfigureAwait(false);

        return effective.Contains(permission);
    }

    /// <inheritdoc />
    /// <remarks>Also resolves for a user who cannot open the panel — the account area depends on such a set and must not cold-load its own cache entry.</remarks>
    public async Task<IReadOnlySet<string>> GetEffectivePermissionsAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // The Admin area is host-wide, but the set one holder may act on is site-scoped.
        var siteId = siteContext.SiteId;

        // The default site keeps the historical key format unchanged; any other site keys
        // behind an explicit prefix that no GUID segment can take.
        var key = siteId == 1
            ? string.Concat(CacheKeyPrefix, userId.ToString())
            : $"{CacheKeyPrefix}{siteId}:{userId}";

        // A null stored under the key is treated as a miss and triggers a reload.
        if (cache.TryGetValue(key, out IReadOnlySet<string>? cached) && cached is not null)
        {
            return cached;
        }

        // A null result means no site-specific role mapping exists; the query then falls back to
        // the user's global Identity roles. A non-null empty list grants no role permissions at
        // all.
        var changeToken = cacheSignal.GetChangeToken();
        var siteRoleIds = await siteRoles.GetRoleIdsAsync(userId, siteId, cancellationToken)
            .ConfigureAwait(false);

        // One round trip: each row branch projects PermissionId→SystemName rather than
        // shipping full Permission rows. Union collapses a permission granted both through
        // a role and directly.
        IQueryable<string> rolePermissions = siteRoleIds is not null
            ? dbContext.RolePermissions
                .Where(grant => siteRoleIds.Contains(grant.RoleId))
                .Join(dbContext.Permissions,
                    grant => grant.PermissionId,
                    permission => permission.Id,
                    (grant, permission) => permission.SystemName)
            : dbContext.Set<IdentityUserRole<Guid>>()
                .Where(userRole => userRole.UserId == userId)
                .Join(dbContext.RolePermissions,
                    userRole => userRole.RoleId,
                    grant => grant.RoleId,
                    (userRole, grant) => grant)
                .Join(dbContext.Permissions,
                    grant => grant.PermissionId,
                    permission => permission.Id,
                    (grant, permission) => permission.SystemName);

        // Only direct user grants are added here, and they apply whichever site is current.
        var effective = await rolePermissions
            .Union(dbContext.UserPermissions
                .Where(grant => grant.UserId == userId)
                .Join(dbContext.Permissions,
                    grant => grant.PermissionId,
                    permission => permission.Id,
                    (grant, permission) => permission.SystemName))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The set ignores case, so "Orders.Edit" and "orders.edit" count as the same permission.
        var set = effective.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Two concurrent misses for the same key can both query the database; the later write
        // wins, and both results reflect the same grant state.
        var entry = cache.CreateEntry(key);

        try
        {
            entry.Value = set;
            entry.AbsoluteExpirationRelativeToNow = CacheTtl;
            // The token is taken before the query, so an Invalidate that ran during the query
            // evicts this entry at once.
            entry.AddExpirationToken(changeToken);
        }
        finally
        {
            // Disposing the entry is what commits it to the cache. The finally block makes sure an
            // exception in the setters does not leave a half-built entry.
            entry.Dispose();
        }

        return set;
    }

    public void InvalidateCache() => cacheSignal.Invalidate();
}
