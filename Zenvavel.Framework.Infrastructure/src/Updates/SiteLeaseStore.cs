/*
 * Stores the site's signed lease under App_Data and accepts a new lease only when it does not roll
 * back the serial number, the binding generation or, when those are equal, the issue time. Every
 * entry point takes one lock, then reads and verifies the stored lease from disk before comparing.
 * A new lease must also pass the clock guard's checkpoint before the raw signed form is written.
 * Two in-process flags track the runtime state. A failed persist or an unavailable checkpoint
 * makes Read report Invalid until a later accept succeeds. A successful online accept with a
 * matching nonce marks the process as freshly validated.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>Persists signed leases while preventing rollback to an older lease.</summary>
public sealed class SiteLeaseStore(
    IOptionsMonitor<UpdateOptions> optionsMonitor,
    IHostEnvironment environment,
    ISiteClockGuard clockGuard,
    IUpdateTrustAnchor trustAnchor,
    ILogger<SiteLeaseStore> logger) : ISiteLeaseStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, both for the
    /// signed envelope and for the lease inside it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Guards the two flags and the files, so the checks in AcceptCore and the write that follows
    /// act as one step.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>Set after a tampered anti-rollback checkpoint is observed or a lease cannot be persisted.</summary>
    private bool _runtimeIntegrityFailure;

    /// <summary>Set only after the current process is accepted by the version-control server.</summary>
    private bool _freshOnlineValidation;

    private string FilePath =>
        Path.Combine(environment.ContentRootPath, "App_Data", ".ph-lease");

    private string BindingMarkerPath =>
        Path.Combine(environment.ContentRootPath, "App_Data", ".ph-binding-v2");

    private string IntegrityStatePath =>
        Path.Combine(environment.ContentRootPath, "App_Data", ".ph-license-state");

    /// <inheritdoc />
    public bool HasCompletedBindingMigration
    {
        // True once either marker file exists, or when the stored lease verifies and carries a
        // binding generation above zero.
        get
        {
            using var scope = _gate.EnterScope();
            if (File.Exists(BindingMarkerPath) || File.Exists(IntegrityStatePath))
            {
                return true;
            }
            var stored = ReadStoredLeaseUnlocked();
            return stored is not null && stored.BindingGeneration > 0;
        }
    }

    /// <inheritdoc />
    public bool HasFreshOnlineValidation
    {
        get
        {
            using var scope = _gate.EnterScope();
            // An integrity failure cancels fresh validation, even when an online accept succeeded
            // earlier in this process.
            return _freshOnlineValidation && !_runtimeIntegrityFailure;
        }
    }

    /// <inheritdoc />
    public SiteLeaseResult Read()
    {
        using var scope = _gate.EnterScope();
        return ReadUnlocked();
    }

    /// <inheritdoc />
    public SiteLease? Accept(SignedLease lease)
    {
        return AcceptCore(lease, expectedValidationNonce: null);
    }

    /// <inheritdoc />
    public SiteLease? AcceptOnline(SignedLease lease, string expectedValidationNonce)
    {
        // The online path requires a nonce, because a null nonce is what tells AcceptCore to skip
        // the challenge check.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedValidationNonce);
        return AcceptCore(lease, expectedValidationNonce);
    }

    /// <summary>
    /// Applies checks in order: signature and site, the nonce if given, then each rollback rule
    /// against the stored lease. If no stored lease can be read and verified, the rollback rules
    /// are skipped.
    /// </summary>
    private SiteLease? AcceptCore(SignedLease lease, string? expectedValidationNonce)
    {
        ArgumentNullException.ThrowIfNull(lease);
        using var scope = _gate.EnterScope();
        var incoming = VerifyAndParse(lease);
        if (incoming is null)
        {
            return null;
        }
        var requireFreshOnline = expectedValidationNonce is not null;
        // The signed nonce is compared with a constant-time comparison so that timing does not
        // show how many leading characters matched.
        if (expectedValidationNonce is not null
            && !FixedTimeEquals(incoming.ValidationNonce, expectedValidationNonce))
        {
            logger.LogWarning("Rejected a startup lease whose signed validation challenge did not match.");
            return null;
        }

        var current = ReadStoredLeaseUnlocked();
        if (current is not null && incoming.Serial < current.Serial)
        {
            logger.LogWarning(
                "Rejected a site lease with serial {Incoming} older than {Current}.",
                incoming.Serial,
                current.Serial);
            return null;
        }
        if (current is not null && incoming.BindingGeneration < current.BindingGeneration)
        {
            logger.LogWarning(
                "Rejected site binding generation {Incoming} older than {Current}.",
                incoming.BindingGeneration,
                current.BindingGeneration);
            return null;
        }
        // Once a binding exists (generation above zero), any change to the domain, the IP scope or
        // the server-match flag must come with a higher generation.
        if (current is not null
            && current.BindingGeneration > 0
            && incoming.BindingGeneration == current.BindingGeneration
            && !HasSameBinding(incoming, current))
        {
            logger.LogWarning(
                "Rejected a lease that changed binding claims without incrementing generation {Generation}.",
                incoming.BindingGeneration);
            return null;
        }
        // A tie on serial, generation and binding is broken by issue time. For example, with
        // serial 7 issued at 10:00 held, a serial 7 lease issued at 09:00 is refused, while one
        // issued at 10:00 or later is accepted.
        if (current is not null
            && incoming.Serial == current.Serial
            && incoming.BindingGeneration == current.BindingGeneration
            && HasSameBinding(incoming, current)
            && incoming.IssuedAtUtc < current.IssuedAtUtc)
        {
            logger.LogWarning(
                "Rejected an older site lease issued at {Incoming} for unchanged serial and binding; current issue time is {Current}.",
                incoming.IssuedAtUtc,
                current.IssuedAtUtc);
            return null;
        }

        // Fresh online proof is requested from the clock guard only on the first online accept in
        // this process; once _freshOnlineValidation is set, later online accepts do not request it
        // again.
        var checkpoint = clockGuard.CheckpointLease(incoming, requireFreshOnline && !_freshOnlineValidation);
        if (checkpoint == SiteCheckpointResult.Rejected)
        {
            return null;
        }
        // Unlike Rejected, Unavailable sets the integrity flag, so Read returns Invalid until a
        // later accept succeeds.
        if (checkpoint == SiteCheckpointResult.Unavailable)
        {
            _runtimeIntegrityFailure = true;
            return null;
        }
        try
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes to a temporary file and then moves it over the target, so a reader does not
            // see a half-written lease. The original signed envelope is stored, so it can be
            // verified again on each read.
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(lease, Json));
            File.Move(temporary, path, overwrite: true);
            // The binding marker is written after the lease, and only for bound leases. It makes
            // HasCompletedBindingMigration true even if the lease file later fails to verify.
            if (incoming.BindingGeneration > 0)
            {
                WriteBindingMarker(incoming.BindingGeneration);
            }
            _runtimeIntegrityFailure = false;
            if (requireFreshOnline)
            {
                _freshOnlineValidation = true;
            }
            return incoming;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed persist also clears fresh validation, so HasFreshOnlineValidation turns
            // false until another online accept succeeds.
            logger.LogError("Site lease could not be persisted: {Error}", exception.Message);
            _runtimeIntegrityFailure = true;
            _freshOnlineValidation = false;
            return null;
        }
    }

    /// <summary>
    /// Fully verifies the stored lease and, for a bound lease, checks it against the clock guard's
    /// checkpoint. An unreadable or malformed file counts as Invalid, while an absent file counts
    /// as Missing.
    /// </summary>
    private SiteLeaseResult ReadUnlocked()
    {
        if (_runtimeIntegrityFailure)
        {
            return SiteLeaseResult.Invalid;
        }
        try
        {
            var path = FilePath;
            if (!File.Exists(path))
            {
                return SiteLeaseResult.Missing;
            }
            var bytes = File.ReadAllBytes(path);
            var signed = JsonSerializer.Deserialize<SignedLease>(bytes, Json);
            if (signed is null)
            {
                return SiteLeaseResult.Invalid;
            }
            var lease = VerifyAndParse(signed);
            if (lease is null)
            {
                return SiteLeaseResult.Invalid;
            }
            if (lease.BindingGeneration > 0
                && clockGuard.ValidateLease(lease) is not SiteIntegrityStatus.Valid)
            {
                logger.LogWarning("Stored site lease did not match its authenticated anti-rollback checkpoint.");
                return SiteLeaseResult.Invalid;
            }
            return new SiteLeaseResult(SiteLeaseStatus.Valid, lease);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            logger.LogWarning("Stored site lease could not be read: {Error}", exception.Message);
            return SiteLeaseResult.Invalid;
        }
    }

    /// <summary>
    /// Used for comparisons and the migration check. It ignores the integrity flag and the
    /// checkpoint and returns null on any read, parse or signature failure.
    /// </summary>
    private SiteLease? ReadStoredLeaseUnlocked()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            var signed = JsonSerializer.Deserialize<SignedLease>(File.ReadAllBytes(FilePath), Json);
            return signed is null ? null : VerifyAndParse(signed);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Base64-decodes the document and the signature, checks the signature over the SHA-256 hash of
    /// the decoded document bytes, then deserialises the lease. It returns null when the public key
    /// or SiteId is missing, on any decode or parse error, or when the lease names a different
    /// site.
    /// </summary>
    private SiteLease? VerifyAndParse(SignedLease signed)
    {
        var options = optionsMonitor.CurrentValue;
        if (string.IsNullOrWhiteSpace(trustAnchor.SigningPublicKeyPem)
            || !Guid.TryParse(options.SiteId, out var siteId))
        {
            return null;
        }
        byte[] json;
        byte[] verificationHash;
        try
        {
            json = Convert.FromBase64String(signed.Document);
            verificationHash = Convert.FromBase64String(signed.Signature);
        }
        catch (FormatException)
        {
            return null;
        }
        if (!trustAnchor.VerifyHash(SHA256.HashData(json), verificationHash))
        {
            logger.LogWarning("A site lease failed signature verification and was discarded.");
            return null;
        }
        SiteLease? lease;
        try
        {
            lease = JsonSerializer.Deserialize<SiteLease>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
        return lease is null || lease.SiteId != siteId ? null : lease;
    }

    private static bool HasSameBinding(SiteLease left, SiteLease right) =>
        string.Equals(left.LicensedDomain, right.LicensedDomain, StringComparison.Ordinal)
        && string.Equals(left.AllowedIpScope, right.AllowedIpScope, StringComparison.Ordinal)
        && left.RequireServerMatch == right.RequireServerMatch;

    private static bool FixedTimeEquals(string provided, string expected)
    {
        // A length mismatch returns false before the constant-time comparison, which only runs on
        // equal-length inputs.
        if (provided is null || provided.Length != expected.Length)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(provided),
            Encoding.ASCII.GetBytes(expected));
    }

    /// <summary>
    /// Uses the same replace-by-move pattern as the lease file, storing the generation as
    /// invariant-culture text.
    /// </summary>
    private void WriteBindingMarker(long generation)
    {
        var path = BindingMarkerPath;
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, generation.ToString(System.Globalization.CultureInfo.InvariantCulture));
        File.Move(temporary, path, overwrite: true);
    }
}
