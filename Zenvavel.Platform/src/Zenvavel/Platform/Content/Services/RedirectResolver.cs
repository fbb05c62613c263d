/*
 * Resolves a request path to a redirect through HybridCache. Each path gets its own site-qualified
 * cache key. On a miss, the database is queried for the rule whose FromPath equals the path, and
 * that rule is projected into a RedirectMatch. Every entry carries the zenvavel-redirects tag, so
 * invalidating that one tag drops all cached lookups together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Content.Services;

/// <summary>
/// Default reference-data <see cref="IRedirectResolver"/>: one hybrid-cached row per path
/// (site-scoped, tag <c>zenvavel-redirects</c>). A path that neither the routes nor the
/// redirects know stays an early, cheap 404.
/// </summary>
internal sealed class RedirectResolver(PlatformDbContext dbContext, HybridCache cache, ISiteContext siteContext)
    : IRedirectResolver
{
    private readonly PlatformDbContext db = dbContext;
    private readonly HybridCache cache = cache;
    private readonly ISiteContext siteContext = siteContext;

    /// <inheritdoc/>
    public async Task<RedirectMatch?> ResolveAsync(string path, CancellationToken cancellationToken = default)
    {
        // An empty path or the root never redirects. These paths return null before a key is
        // built, so they never reach the cache or the database.
        if (string.IsNullOrEmpty(path) || path == "/")
        {
            return null;
        }

        // The key passes through siteContext.For, so the same path on two sites gets separate
        // entries. The static factory receives db and path as state instead of capturing them, and
        // returns null when no FromPath matches exactly.
        return await this.cache.GetOrCreateAsync(
            this.siteContext.For("zenvavel:redirect:" + path),
            (db, path),
            static async (state, ct) => await state.db.Set<Domain.RedirectRule>()
                .AsNoTracking()
                .Where(rule => rule.FromPath == state.path)
                .Select(rule => new RedirectMatch(rule.ToPath, rule.IsPermanent, rule.PreserveQueryString))
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false),
            tags: ["zenvavel-redirects"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
