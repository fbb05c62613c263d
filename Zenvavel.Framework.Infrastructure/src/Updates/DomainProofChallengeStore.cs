using System.Collections.Concurrent;
using System.Security.Cryptography;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// In-memory single-use domain-proof challenges. A challenge is issued for one host and lives ten
/// minutes; it is answered once, and only on that host (compared in canonical form).
/// </summary>
internal sealed class DomainProofChallengeStore(TimeProvider time) : IDomainProofChallengeStore
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<string, (string Host, DateTimeOffset ExpiresAt)> _challenges = new(StringComparer.Ordinal);

    /// <summary>Issues a fresh token (32 random bytes, URL-safe Base64) for <paramref name="host"/>.</summary>
    public string Issue(string host)
    {
        var canonical = SiteBinding.NormalizeHost(host);
        var now = time.GetUtcNow();
        foreach (var stale in _challenges.Where(entry => entry.Value.ExpiresAt <= now).Select(entry => entry.Key).ToList())
        {
            _challenges.TryRemove(stale, out _);
        }

        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _challenges[token] = (canonical, now + Lifetime);
        return token;
    }

    public bool TryConsume(string token, string host)
    {
        if (string.IsNullOrEmpty(token) || !SiteBinding.TryNormalizeHost(host, out var canonical))
        {
            return false;
        }

        // A wrong host leaves the challenge in place for its own host.
        if (!_challenges.TryGetValue(token, out var challenge) || !string.Equals(challenge.Host, canonical, StringComparison.Ordinal))
        {
            return false;
        }

        return _challenges.TryRemove(new KeyValuePair<string, (string, DateTimeOffset)>(token, challenge))
               && challenge.ExpiresAt > time.GetUtcNow();
    }
}
