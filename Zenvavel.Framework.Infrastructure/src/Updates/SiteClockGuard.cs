/*
 * Keeps an HMAC-signed checkpoint file with the highest lease serial, binding generation and issue
 * time accepted, plus the latest time observed. It uses that file to refuse rolled-back leases and
 * a host clock that runs backwards. Every public method loads the file lazily through EnsureLoaded
 * under `_gate`. CheckpointLease advances the checkpoint, ValidateLease compares a lease against
 * it exactly, and Observe carries the observed time forward. An in-memory floor, an instant paired
 * with a TimeProvider timestamp, keeps GetTrustedUtcNow from returning less than the largest
 * instant recorded.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Persists and authenticates the highest licence serial, binding generation and service time observed by this installation.
/// </summary>
public sealed class SiteClockGuard : ISiteClockGuard
{
    private const int FormatVersion = 1;
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(24);
    /// <summary>
    /// Observe rewrites the file only once the new time is at least this far past the stored
    /// observed time. For example, with 10:00 stored, 10:14 leaves the file alone and 10:15
    /// rewrites it.
    /// </summary>
    private static readonly TimeSpan PersistInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IOptionsMonitor<UpdateOptions> _optionsMonitor;
    private readonly IHostEnvironment _environment;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SiteClockGuard> _logger;
    /// <summary>
    /// Serialises the one-time load and every change to status, checkpoint and the failure flag.
    /// </summary>
    private readonly Lock _gate = new();
    private SiteIntegrityStatus _status;
    private Checkpoint? _checkpoint;
    /// <summary>
    /// Set when a write fails and never cleared, so this instance stays Tampered from then on.
    /// </summary>
    private bool _runtimeIntegrityFailure;
    /// <summary>
    /// Volatile because GetTrustedUtcNow reads both of these fields without the lock once loading
    /// has finished.
    /// </summary>
    private volatile ClockFloor? _floor;
    private volatile bool _loaded;

    public SiteClockGuard(
        IOptionsMonitor<UpdateOptions> optionsMonitor,
        IHostEnvironment environment,
        TimeProvider timeProvider,
        ILogger<SiteClockGuard> logger)
    {
        _optionsMonitor = optionsMonitor;
        _environment = environment;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Persist writes a ".tmp" sibling of this path first and then renames it over the file.
    /// </summary>
    private string FilePath => Path.Combine(_environment.ContentRootPath, "App_Data", ".ph-license-state");

    public DateTime GetTrustedUtcNow()
    {
        // After the first load this takes no lock, because the floor is read as a single
        // reference.
        if (_loaded) return Trusted(_floor);
        lock (_gate)
        {
            EnsureLoaded();
            return Trusted(_floor);
        }
    }

    /// <summary>
    /// A lease is Valid only when serial, generation and issue time all equal the checkpoint. Any
    /// other lease, older or newer, is Tampered. Without a usable checkpoint, the load status is
    /// returned instead.
    /// </summary>
    public SiteIntegrityStatus ValidateLease(SiteLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
        {
            EnsureLoaded();
            if (_runtimeIntegrityFailure || _status != SiteIntegrityStatus.Valid || _checkpoint is null)
                return _runtimeIntegrityFailure ? SiteIntegrityStatus.Tampered : _status;
            var issued = AsUtc(lease.IssuedAtUtc);
            return lease.Serial == _checkpoint.HighestSerial
                && lease.BindingGeneration == _checkpoint.HighestBindingGeneration
                && issued == _checkpoint.ServiceUtc
                    ? SiteIntegrityStatus.Valid
                    : SiteIntegrityStatus.Tampered;
        }
    }

    /// <summary>
    /// Accepts a lease that is not older on any of its three values. With requireNewerServiceTime
    /// set, the issue time must also strictly increase. An Unlicensed status still lets the first
    /// lease in, which creates the file. If the site identity is missing, Persist fails and the
    /// instance becomes Tampered.
    /// </summary>
    public SiteCheckpointResult CheckpointLease(SiteLease lease, bool requireNewerServiceTime)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
        {
            EnsureLoaded();
            if (_runtimeIntegrityFailure || _status == SiteIntegrityStatus.Tampered)
                return SiteCheckpointResult.Unavailable;
            var issued = AsUtc(lease.IssuedAtUtc);
            // These are the same bounds EnsureLoaded enforces on the stored file: serial may be
            // zero, but generation must be positive.
            if (lease.Serial < 0 || lease.BindingGeneration <= 0 || issued == default)
                return SiteCheckpointResult.Rejected;
            // Each value is checked on its own. For example, with serial 5 and generation 2
            // stored, a lease with serial 6 and generation 1 is rejected.
            if (_checkpoint is not null && (lease.Serial < _checkpoint.HighestSerial
                || lease.BindingGeneration < _checkpoint.HighestBindingGeneration
                || issued < _checkpoint.ServiceUtc
                || (requireNewerServiceTime && issued <= _checkpoint.ServiceUtc)))
            {
                _logger.LogWarning(
                    "Rejected lease checkpoint rollback (serial {Serial}, generation {Generation}, service time {ServiceTime}).",
                    lease.Serial, lease.BindingGeneration, issued);
                return SiteCheckpointResult.Rejected;
            }
            // The observed time never moves backwards: it is the latest of the issue time, the
            // previous observed time and trusted now.
            var observed = Max(issued, Max(_checkpoint?.ObservedUtc ?? default, Trusted(_floor)));
            var checkpoint = new Checkpoint(lease.Serial, lease.BindingGeneration, issued, observed);
            // Memory is updated only after the write succeeds, so memory and disk stay in step.
            if (!Persist(checkpoint))
            {
                _runtimeIntegrityFailure = true;
                _status = SiteIntegrityStatus.Tampered;
                return SiteCheckpointResult.Unavailable;
            }
            _checkpoint = checkpoint;
            _status = SiteIntegrityStatus.Valid;
            SetMonotonicFloor(observed);
            return SiteCheckpointResult.Accepted;
        }
    }

    /// <summary>
    /// Returns true when the host time is acceptable. It also raises the floor and persists the
    /// time once PersistInterval has passed.
    /// </summary>
    public bool Observe(DateTime nowUtc)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (_runtimeIntegrityFailure || _status != SiteIntegrityStatus.Valid || _checkpoint is null)
                return false;
            // Clamping to trusted time means a host clock stepping back inside the process cannot
            // lower this value.
            nowUtc = Max(AsUtc(nowUtc), Trusted(_floor));
            if (nowUtc < _checkpoint.ObservedUtc - RollbackTolerance)
            {
                _logger.LogWarning(
                    "Host clock is {Behind} behind the highest authenticated time this installation observed.",
                    _checkpoint.ObservedUtc - nowUtc);
                return false;
            }
            SetMonotonicFloor(Max(nowUtc, _checkpoint.ObservedUtc));
            // No write happens here. The floor already holds the newer time, which is saved once
            // it is PersistInterval ahead.
            if (nowUtc <= _checkpoint.ObservedUtc || nowUtc - _checkpoint.ObservedUtc < PersistInterval)
                return true;
            var checkpoint = _checkpoint with { ObservedUtc = nowUtc };
            if (!Persist(checkpoint))
            {
                _runtimeIntegrityFailure = true;
                _status = SiteIntegrityStatus.Tampered;
                return false;
            }
            _checkpoint = checkpoint;
            return true;
        }
    }

    /// <summary>
    /// Expects `_gate` to be held by the caller. A missing identity returns before the try block,
    /// so `_loaded` stays false and the next call retries. Every path through the try sets
    /// `_loaded`.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_loaded) return;
        if (!TryGetSiteIdentity(out var siteId, out var siteKey))
        {
            _status = SiteIntegrityStatus.Unlicensed;
            return;
        }
        try
        {
            if (!File.Exists(FilePath))
            {
                _status = SiteIntegrityStatus.Unlicensed;
                return;
            }
            var stored = JsonSerializer.Deserialize<StoredCheckpoint>(File.ReadAllBytes(FilePath), Json);
            // The MAC is checked last, after the version, the bounds, both canonical timestamps
            // and observed ≥ service.
            if (stored is null || stored.Version != FormatVersion
                || stored.HighestSerial < 0 || stored.HighestBindingGeneration <= 0
                || !TryParseCanonicalUtc(stored.ServiceUtc, out var serviceUtc)
                || !TryParseCanonicalUtc(stored.ObservedUtc, out var observedUtc)
                || observedUtc < serviceUtc
                || !VerifyMac(siteId, siteKey, stored))
            {
                _logger.LogWarning("The stored licence anti-rollback checkpoint failed authentication or validation.");
                _status = SiteIntegrityStatus.Tampered;
                return;
            }
            _checkpoint = new Checkpoint(stored.HighestSerial, stored.HighestBindingGeneration, serviceUtc, observedUtc);
            _status = SiteIntegrityStatus.Valid;
            SetMonotonicFloor(observedUtc);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException or FormatException)
        {
            _logger.LogWarning("The licence anti-rollback checkpoint could not be read: {Error}", ex.Message);
            _status = SiteIntegrityStatus.Tampered;
        }
        finally
        {
            _loaded = true;
        }
    }

    private bool Persist(Checkpoint checkpoint)
    {
        if (!TryGetSiteIdentity(out var siteId, out var siteKey))
            return false;
        try
        {
            var serviceUtc = FormatUtc(checkpoint.ServiceUtc);
            var observedUtc = FormatUtc(checkpoint.ObservedUtc);
            var payload = new StoredCheckpoint(
                FormatVersion, checkpoint.HighestSerial, checkpoint.HighestBindingGeneration,
                serviceUtc, observedUtc, null);
            // The MAC covers only the canonical text, so the Mac field's value does not affect it.
            var stored = payload with { Mac = CreateMac(siteId, siteKey, payload) };
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            // The full file is written to the temp path and moved over the real one, so the file
            // is replaced in one rename rather than rewritten in place.
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(stored, Json));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("The licence anti-rollback checkpoint could not be persisted: {Error}", ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Returns the wall clock or the floor instant plus the monotonic time elapsed since it was
    /// set, whichever is later. For example, with a floor of 10:00 set 5 minutes ago and the host
    /// clock reading 09:00, the result is 10:05.
    /// </summary>
    private DateTime Trusted(ClockFloor? floor)
    {
        var actual = _timeProvider.GetUtcNow().UtcDateTime;
        if (floor is null) return actual;
        var elapsed = _timeProvider.GetElapsedTime(floor.Timestamp, _timeProvider.GetTimestamp());
        return Max(actual, AddClamped(floor.InstantUtc, elapsed));
    }

    /// <summary>
    /// The new floor is never below the current trusted time, and its timestamp restarts the
    /// elapsed-time count.
    /// </summary>
    private void SetMonotonicFloor(DateTime floorUtc)
    {
        var floor = _floor;
        var existing = floor is null ? default : Trusted(floor);
        _floor = new ClockFloor(Max(AsUtc(floorUtc), existing), _timeProvider.GetTimestamp());
    }

    /// <summary>
    /// Requires SiteId to be a GUID and SiteKey to be base64 that decodes to exactly 32 bytes.
    /// </summary>
    private bool TryGetSiteIdentity(out Guid siteId, out byte[] siteKey)
    {
        siteKey = Array.Empty<byte>();
        if (!Guid.TryParse(_optionsMonitor.CurrentValue.SiteId, out siteId)
            || string.IsNullOrWhiteSpace(_optionsMonitor.CurrentValue.SiteKey))
            return false;
        try
        {
            siteKey = Convert.FromBase64String(_optionsMonitor.CurrentValue.SiteKey);
            return siteKey.Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string CreateMac(Guid siteId, byte[] siteKey, StoredCheckpoint checkpoint)
        => Convert.ToBase64String(HMACSHA256.HashData(siteKey, Encoding.UTF8.GetBytes(CanonicalPayload(siteId, checkpoint))));

    private static bool VerifyMac(Guid siteId, byte[] siteKey, StoredCheckpoint checkpoint)
    {
        if (string.IsNullOrWhiteSpace(checkpoint.Mac))
            return false;
        byte[] actual;
        try { actual = Convert.FromBase64String(checkpoint.Mac); }
        catch (FormatException) { return false; }
        var expected = HMACSHA256.HashData(siteKey, Encoding.UTF8.GetBytes(CanonicalPayload(siteId, checkpoint)));
        return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Binds the site id into the signed text, so a file copied from another site fails
    /// verification.
    /// </summary>
    private static string CanonicalPayload(Guid siteId, StoredCheckpoint checkpoint)
        => string.Create(CultureInfo.InvariantCulture,
            $"zenvavel.license-state.v1\n{siteId:D}\n{checkpoint.HighestSerial}\n{checkpoint.HighestBindingGeneration}\n{checkpoint.ServiceUtc}\n{checkpoint.ObservedUtc}");
    /// <summary>
    /// The text must be UTC and re-format to the identical string, so the signed text has only one
    /// spelling.
    /// </summary>
    private static bool TryParseCanonicalUtc(string? text, out DateTime value)
    {
        value = default;
        return !string.IsNullOrWhiteSpace(text)
            && DateTime.TryParseExact(
                text, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)
            && value.Kind == DateTimeKind.Utc
            && string.Equals(text, FormatUtc(value), StringComparison.Ordinal);
    }

    private static string FormatUtc(DateTime value)
        => AsUtc(value).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unspecified values are taken as already UTC and are relabelled, not converted.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private static DateTime Max(DateTime left, DateTime right) => left >= right ? left : right;

    /// <summary>
    /// Saturates at DateTime.MaxValue, and a non-positive elapsed time leaves the value unchanged.
    /// </summary>
    private static DateTime AddClamped(DateTime value, TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero) return value;
        var remaining = DateTime.MaxValue.Ticks - value.Ticks;
        return elapsed.Ticks < remaining ? value.AddTicks(elapsed.Ticks) : DateTime.MaxValue;
    }

    private sealed record ClockFloor(DateTime InstantUtc, long Timestamp);
    private sealed record Checkpoint(
        long HighestSerial, long HighestBindingGeneration, DateTime ServiceUtc, DateTime ObservedUtc);
    private sealed record StoredCheckpoint(
        int Version, long HighestSerial, long HighestBindingGeneration,
        string ServiceUtc, string ObservedUtc, string? Mac);
}
