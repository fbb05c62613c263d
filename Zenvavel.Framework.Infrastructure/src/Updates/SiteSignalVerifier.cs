using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Default <see cref="ISiteSignalVerifier"/>. Authenticates the signal piggybacked on the update
/// heartbeat: proves the signal was signed by the trusted update key, proves the <c>SiteId</c> is
/// this site's (no copying a signal from another site), and rejects replays/stale signals.
/// </summary>
public sealed class SiteSignalVerifier : ISiteSignalVerifier
{
    // Replay window: the nonces of signals already accepted, dropped once past MaxSignalAge.
    // Bounded both per-entry (age) and in count, so a flood of fresh-but-unique nonces cannot
    // grow the table without limit.
    private const int MaxTrackedNonces = 4096;

    /// <summary>
    /// Web defaults match property names case-insensitively and expect camelCase, so "siteId" binds
    /// to SiteId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One window serves two purposes: it is the allowed clock skew in either direction, and it is
    /// how long a remembered nonce stays safe from the age sweep.
    /// </summary>
    private static readonly TimeSpan MaxSignalAge = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Ordinal comparison, so nonces that differ only in letter case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _seenNonces = new(StringComparer.Ordinal);
    private readonly IOptionsMonitor<UpdateOptions> _options;
    private readonly IUpdateTrustAnchor _trustAnchor;
    private readonly ILogger<SiteSignalVerifier> _logger;

    public SiteSignalVerifier(
        IOptionsMonitor<UpdateOptions> optionsMonitor,
        IUpdateTrustAnchor trustAnchor,
        ILogger<SiteSignalVerifier> logger)
    {
        _options = optionsMonitor;
        _trustAnchor = trustAnchor;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool CanReceiveSignals =>
        _options.CurrentValue.IsRegistered && _trustAnchor.SigningPublicKeyPem is not null;

    /// <inheritdoc />
    public bool IsSignalPathToken(string token)
    {
        // A missing or undecodable site key makes every token fail. Only the first 24 of the 64
        // hex characters are compared, and the token is lower-cased first, so its case never
        // matters.
        if (string.IsNullOrWhiteSpace(token) || !TryGetSiteKey(out var siteKey))
        {
            return false;
        }

        // HMACSHA256(siteKey, purpose) → 24 lowercase-hex chars: anyone holding the site key can
        // compute this, and nobody can invert it back to the key.
        var digest = Convert.ToHexString(HMACSHA256.HashData(siteKey, "zenvavel.signal.path.v1"u8.ToArray()))[..24]
            .ToLowerInvariant();

        // Fixed-time compare so a probing client learns nothing per character; a token of a
        // different length simply does not match.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(digest),
            Encoding.ASCII.GetBytes(token.ToLowerInvariant()));
    }

    /// <inheritdoc />
    public VerifiedSignal? Verify(byte[] body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Read the options once so the SiteId check runs against a single snapshot, even if the
        // configuration reloads mid-call.
        var options = _options.CurrentValue;

        // No trust anchor or an unregistered host: the capability simply does not exist here,
        // so the server's signal is ignored outright.
        if (string.IsNullOrWhiteSpace(_trustAnchor.SigningPublicKeyPem) ||
            !Guid.TryParse(options.SiteId, out var ourSiteId))
        {
            return null;
        }

        SignalBody? signed;
        try
        {
            signed = JsonSerializer.Deserialize<SignalBody>(body, Json);
        }
        catch (JsonException)
        {
            return null;
        }

        // JSON null or absent fields deserialize as null despite the non-nullable record types, so
        // both fields are checked here.
        if (signed is null || string.IsNullOrWhiteSpace(signed.Envelope) || string.IsNullOrWhiteSpace(signed.Signature))
        {
            return null;
        }

        // Verify the signature over the EXACT decoded envelope bytes, before parsing it — parse
        // then reserialize could never reproduce the signer's bytes.
        byte[] envelopeBytes;
        byte[] signatureBytes;
        try
        {
            envelopeBytes = Convert.FromBase64String(signed.Envelope);
            signatureBytes = Convert.FromBase64String(signed.Signature);
        }
        catch (FormatException)
        {
            return null;
        }

        // The trust anchor checks a signature over the SHA-256 of the envelope, so the signer must
        // hash the same decoded bytes.
        if (!_trustAnchor.VerifyHash(SHA256.HashData(envelopeBytes), signatureBytes))
        {
            _logger.LogWarning("A control signal failed signature verification and was ignored.");
            return null;
        }

        SignalEnvelope? env;
        try
        {
            env = JsonSerializer.Deserialize<SignalEnvelope>(envelopeBytes, Json);
        }
        catch (JsonException)
        {
            return null;
        }

        // A valid signature alone is not enough: an envelope signed for a different site's Guid is
        // rejected here.
        if (env is null || env.SiteId != ourSiteId || string.IsNullOrWhiteSpace(env.Command) ||
            string.IsNullOrWhiteSpace(env.Nonce))
        {
            return null;
        }

        // Accepts signals issued up to five minutes ago or five minutes ahead. Issued 4 minutes
        // ago gives age 4 and passes; 6 minutes ago fails; 3 minutes ahead gives -3 and passes.
        var age = DateTime.UtcNow - env.IssuedAtUtc;
        if (age > MaxSignalAge || age < -MaxSignalAge)
        {
            _logger.LogWarning("A control signal was rejected as stale ({Age}).", age);
            return null;
        }

        // Claim the nonce last, so an invalid-but-replayed body can never burn the real nonce.
        if (!TryRememberNonce(env.Nonce))
        {
            _logger.LogWarning("A replayed control signal was ignored.");
            return null;
        }

        // Payload passes through as raw JSON text and is never interpreted here. A missing payload
        // becomes null.
        return new VerifiedSignal(
            new SiteSignal(env.Command, env.Nonce, env.IssuedAtUtc, env.Payload?.GetRawText()),
            env.Lease);
    }

    /// <inheritdoc />
    public (long TimestampUnix, string Signature) SignResponse(byte[] body)
    {
        ArgumentNullException.ThrowIfNull(body);

        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // With no usable key the reply still carries a timestamp, but its signature is empty
        // rather than an exception.
        if (!TryGetSiteKey(out var siteKey))
        {
            return (timestamp, string.Empty);
        }

        // Base64(HMAC_SHA256(siteKey, ts + "\n" + hexSha256(body))).
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // The MAC input is decimal seconds, a newline, then 64 lowercase hex characters. The
        // lower-casing matters because ToHexString returns uppercase and the other side must
        // rebuild identical bytes.
        var mac = HMACSHA256.HashData(siteKey, Encoding.UTF8.GetBytes($"{timestamp}\n{bodyHash}"));

        return (timestamp, Convert.ToBase64String(mac));
    }

    private bool TryGetSiteKey(out byte[] siteKey)
    {
        // Assigned up front so the out parameter is set on every false path.
        siteKey = [];
        var configured = _options.CurrentValue.SiteKey;
        if (string.IsNullOrWhiteSpace(configured))
        {
            return false;
        }

        try
        {
            siteKey = Convert.FromBase64String(configured);
            // A value that decodes to zero bytes counts as no key.
            return siteKey.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Records the nonce; false when it was seen inside the replay window. Bounded by
    /// both age and entry count so a flood of fresh-but-unique nonces cannot grow the table
    /// without limit.</summary>
    private bool TryRememberNonce(string nonce)
    {
        var now = DateTime.UtcNow;

        // Cleanup runs only once the cap is reached, so below 4096 entries expired nonces stay
        // until then.
        if (_seenNonces.Count >= MaxTrackedNonces)
        {
            foreach (var (key, seenAt) in _seenNonces)
            {
                if (now - seenAt > MaxSignalAge)
                {
                    _seenNonces.TryRemove(key, out _);
                }
            }

            // After the age sweep, evict the oldest entries down to half the cap. Replay
            // protection degrades to "oldest nonces may be re-accepted once" — never an
            // unbounded table.
            foreach (var (key, _) in _seenNonces.OrderBy(static entry => entry.Value)
                         .Take(Math.Max(0, _seenNonces.Count - MaxTrackedNonces / 2)))
            {
                // For example, with 4096 entries left after the age sweep the 2048 oldest are
                // removed; with 1500 left, Take(0) removes none.
                _seenNonces.TryRemove(key, out _);
            }
        }

        // TryAdd returns false for a duplicate, so of two concurrent calls with the same nonce
        // only one succeeds.
        return _seenNonces.TryAdd(nonce, now);
    }

    /// <summary>Server's signed outer body: the serialized envelope and its signature.</summary>
    private sealed record SignalBody(string Envelope, string Signature);

    /// <summary>
    /// The signed envelope exactly as the server serializes it. Lease and payload are carried
    /// opaquely to the host.
    /// </summary>
    private sealed record SignalEnvelope(
        Guid SiteId,
        string Command,
        string Nonce,
        DateTime IssuedAtUtc,
        SignedLease? Lease,
        JsonElement? Payload);
}
