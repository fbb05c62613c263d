using Microsoft.Extensions.Caching.Memory;

namespace Zenvavel.Platform.Features.MobileAccess.Services;

/// <summary>
/// Remembers, until it expires, every proof that has been accepted. A proof already here is a
/// replay and is refused, so an intercepted signed request does nothing the second time it is
/// sent.
/// </summary>
/// <remarks>
/// Entries are partitioned per key thumbprint, so two devices can never collide on one
/// another's token ids.
/// </remarks>
public sealed class MobileProofReplayGuard(IMemoryCache cache)
{
    private readonly object _gate = new();

    /// <summary>
    /// Records the proof and reports whether it was new. An already-seen proof returns
    /// <c>false</c>.
    /// </summary>
    public bool TryConsume(string keyThumbprint, string tokenId, DateTimeOffset expiresAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyThumbprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenId);

        // Both the thumbprint and the token id form the key, so identical token ids from different
        // keys are tracked separately.
        var cacheKey = $"zenvavel:mobile-proof:{keyThumbprint}:{tokenId}";
        lock (_gate)
        {
            if (cache.TryGetValue(cacheKey, out _))
            {
                return false;
            }

            // Size is set because a cache configured with a SizeLimit rejects entries that have no
            // size. The expiry equals the proof's own, since an expired proof is refused anyway.
            cache.Set(cacheKey, true, new MemoryCacheEntryOptions
            {
                // Held only until the proof itself expires.
                AbsoluteExpiration = expiresAt,
                Size = 1,
            });

            return true;
        }
    }
}
