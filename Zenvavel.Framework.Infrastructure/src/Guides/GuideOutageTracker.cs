using System.Collections.Concurrent;

namespace Zenvavel.Framework.Infrastructure.Guides;

/// <summary>
/// Process-wide record of guide servers that recently hard-failed, short-circuiting callers
/// for a cooldown window instead of re-hammering an origin that just proved down.
/// Entries are keyed by whatever identity the caller has.
/// </summary>
public sealed class GuideOutageTracker
{
    /// <summary>Time a failed guide origin stays short-circuited before being retried.</summary>
    private static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(45);

    private readonly TimeProvider _clock;
    /// <summary>
    /// This holds each key's cooldown end. Only RecordSuccess removes a key; a lapsed entry stays
    /// but no longer reads as cooling down.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _until;

    public GuideOutageTracker(TimeProvider timeProvider)
    {
        _clock = timeProvider;
        // Keys are compared ordinally, so keys differing only in case are tracked separately.
        _until = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    }

    /// <summary>True when <paramref name="key"/> hard-failed inside the cooldown window.</summary>
    public bool IsCoolingDown(string key)
        => _until.TryGetValue(key, out DateTimeOffset until) && _clock.GetUtcNow() < until;

    /// <summary>Records a hard failure for <paramref name="key"/>, opening its cooldown window.</summary>
    public void RecordFailure(string key)
    {
        // Each failure restarts the full 45-second window from now. A concurrent write is
        // last-writer-wins.
        _until[key] = _clock.GetUtcNow() + Cooldown;
    }

    /// <summary>Clears any outage record for <paramref name="key"/> after a confirmed success.</summary>
    public void RecordSuccess(string key) => _until.TryRemove(key, out _);
}
