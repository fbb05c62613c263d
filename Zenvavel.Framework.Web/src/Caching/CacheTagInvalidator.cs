/*
 * Evicts cached entries by tag from both the hybrid cache and the output cache store, handling one
 * tag at a time.
 */
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Web.Caching;

namespace Zenvavel.Framework.Web.Caching;

internal sealed class CacheTagInvalidator(HybridCache hybridCache, IOutputCacheStore outputCacheStore)
    : ICacheTagInvalidator
{
    public async ValueTask EvictAsync(IEnumerable<string> tags, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tags);

        // Blank tags are skipped and duplicates are removed using ordinal comparison, so tags that
        // differ only in case are each evicted.
        foreach (var tag in tags.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal))
        {
            await hybridCache.RemoveByTagAsync(tag, cancellationToken).ConfigureAwait(false);
            await outputCacheStore.EvictByTagAsync(tag, cancellationToken).ConfigureAwait(false);
        }
    }
}
