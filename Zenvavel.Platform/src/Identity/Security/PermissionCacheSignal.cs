using Microsoft.Extensions.Primitives;

namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// The single memory-cache expiration token the per-user effective-permission entries all watch.
/// <para>
/// A change to role templates, overrides or role membership must invalidate every user's entry:
/// a permission flows to a user through a role, and any user — not only one currently signed in —
/// may load first later. Rotating the token fails every entry's <c>IsExpired</c> and the next
/// gate re-queries. The <c>SuperAdmin</c> fast path never takes an entry, so it needs none.
/// </para>
/// <para>
/// Process-local: per-user entries live only in <c>IMemoryCache</c>, so a signal on another pod
/// would evict from nothing. A shared cache (Redis) is the precondition for going multi-instance.
/// </para>
/// </summary>
public sealed class PermissionCacheSignal
{
    /// <summary>
    /// The field is volatile so a reader on another thread sees the rotated source, not a cancelled
    /// one.
    /// </summary>
    private volatile CancellationTokenSource _cts = new();

    /// <summary>The token current entries watch. Not safe to reuse after <see cref="Invalidate"/>.</summary>
    public IChangeToken GetChangeToken() => new CancellationChangeToken(_cts.Token);

    /// <summary>Rotates the token and cancels it, evicting every entry that watches it.</summary>
    public void Invalidate()
    {
        // Cancel the retired source so its registrations dispose with it; entries keyed to the
        // fresh source were cached after this rotation, against a grant state already in place.
        var retired = Interlocked.Exchange(ref _cts, new CancellationTokenSource());
        // The source is cancelled only after the swap, so an entry created during invalidation
        // either watches the new token or is evicted by this cancel.
        retired.Cancel();
        // Disposing the source releases the callbacks that the expired entries registered on it.
        retired.Dispose();
    }
}
