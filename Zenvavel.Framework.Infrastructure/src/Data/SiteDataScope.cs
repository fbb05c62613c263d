using System;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Resolves the DbContext's site placement straight from its application service provider, which is what
/// the site query filters call.
/// </summary>
public static class SiteDataScope
{
    private static readonly ConditionalWeakTable<DbContext, StrongBox<int>> Bypasses = new();

    /// <summary>Whether a <see cref="BypassSiteFilter"/> handle is open on this DbContext.</summary>
    public static bool SiteFilterBypassed(DbContext context)
        => Bypasses.TryGetValue(context, out var depth) && depth.Value > 0;

    /// <summary>Lifts the site filter from every query this DbContext runs until the returned handle is disposed.</summary>
    public static IDisposable BypassSiteFilter(DbContext context)
    {
        var depth = Bypasses.GetOrCreateValue(context);
        depth.Value++;
        return new Release(depth);
    }

    /// <summary>The DbContext's active site; single-site callers and an unbuilt container read as <c>1</c>.</summary>
    public static int CurrentSiteId(DbContext context)
        => Resolve<ISiteContext>(context)?.SiteId ?? 1;

    /// <summary>The row a filter's pool key matches for this DbContext: row <c>0</c> where the pool is
    /// shared, otherwise the active site's own.</summary>
    public static int PoolSiteId(DbContext context, string pool)
        => Resolve<ISiteSharingPolicy>(context)?.IsShared(pool) == true ? 0 : CurrentSiteId(context);

    /// <summary>The namespace this DbContext's writes land in and its site-scoped rows must carry.</summary>
    public static int WriteSiteId(DbContext context)
        => Resolve<ISiteQueryScope>(context)?.WriteSiteId ?? CurrentSiteId(context);

    /// <summary>
    /// Whether this DbContext's sharing policy shares the pool — the same predicate
    /// <see cref="PoolSiteId"/> resolves under, without its default-to-own leg.
    /// </summary>
    internal static bool IsPoolShared(DbContext context, string pool)
        => Resolve<ISiteSharingPolicy>(context)?.IsShared(pool) == true;

    private static T? Resolve<T>(DbContext context) where T : class
    {
        ArgumentNullException.ThrowIfNull(context);

        // ApplicationServiceProvider is null when the options were built without one; every lookup
        // then yields null and the callers' defaults apply: site 1, no sharing, and writes to the
        // current site.
        var provider = context.GetService<IDbContextOptions>()
            .FindExtension<CoreOptionsExtension>()?.ApplicationServiceProvider;

        // GetService returns null for an unregistered service rather than throwing.
        return provider?.GetService<T>();
    }

    private sealed class Release(StrongBox<int> depth) : IDisposable
    {
        private bool _released;

        public void Dispose()
        {
            if (!_released)
            {
                _released = true;
                depth.Value--;
            }
        }
    }
}
