using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Builds and verifies the machine identity a lease is bound to.
/// </summary>
/// <remarks>
/// <para>
/// The <b>current</b> fingerprint hashes the machine's stable identity
/// (<c>/etc/machine-id</c>, the DBus machine id, the SMBIOS product UUID, or the Windows
/// <c>MachineGuid</c>) together with the content root. A server with no machine identity at
/// all falls back to the machine name.
/// </para>
/// <para>
/// The <b>legacy</b> fingerprint hashes the machine name, the operating system and the
/// content root. <see cref="Matches"/> accepts either, so leases issued against the legacy
/// value keep verifying.
/// </para>
/// <para>
/// Both values are computed once per provider and cached.
/// </para>
/// </remarks>
public sealed class ServerFingerprintProvider : IServerFingerprintProvider
{
    private readonly Lazy<string> _fingerprint;
    private readonly Lazy<string> _legacyFingerprint;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerFingerprintProvider"/> class.
    /// </summary>
    /// <param name="environment">The host environment supplying the content root.</param>
    /// <param name="logger">The logger the identity readings write diagnostics through.</param>
    public ServerFingerprintProvider(IHostEnvironment environment, ILogger<ServerFingerprintProvider> logger)
    {
        // Lazy's default mode is thread-safe, so concurrent first reads compute each value once;
        // an exception from the factory is cached and rethrown on every later read.
        _fingerprint = new Lazy<string>(() => CreateFingerprint(environment, logger));
        _legacyFingerprint = new Lazy<string>(() => CreateLegacyFingerprint(environment));
    }

    /// <inheritdoc/>
    public string Fingerprint => _fingerprint.Value;

    /// <summary>
    /// The fingerprint derived before the stable machine identity was added: the machine
    /// name and operating system plus the content root. Accepted for verification so an
    /// installation does not lose an already issued lease on upgrade.
    /// </summary>
    public string LegacyFingerprint => _legacyFingerprint.Value;

    /// <summary>
    /// Whether a lease's recorded fingerprint is this server's, by either reading.
    /// </summary>
    public bool Matches(string? candidate) => FixedTimeEquals(candidate, _fingerprint.Value) || FixedTimeEquals(candidate, _legacyFingerprint.Value);

    /// <inheritdoc/>
    public string ServerInfo => Truncate(
        $"{RuntimeInformation.OSDescription} | .NET {Environment.Version} | {RuntimeInformation.ProcessArchitecture}", 256);

    /// <summary>
    /// Creates the fingerprint from the machine identity and the normalized content root.
    /// </summary>
    /// <param name="environment">The host environment supplying the content root.</param>
    /// <param name="logger">The logger for unavailable identity sources.</param>
    /// <returns>The fingerprint, prefixed with <c>FP2-</c>.</returns>
    private static string CreateFingerprint(IHostEnvironment environment, ILogger logger)
    {
        var machineIdentity = ReadMachineIdentity(logger);

        // The content root is part of the evidence, so two installs on one machine get different
        // fingerprints, and moving an install changes its fingerprint.
        var normalizedContentRoot = NormalizePath(environment.ContentRootPath);
        // Every byte here, including the version tag and the newline separators, feeds the hash;
        // changing any of it changes every fingerprint and stops existing leases matching the
        // current reading.
        var sessionEvidence = $"zenvavel.server-fingerprint.v2\n{machineIdentity}\n{normalizedContentRoot}";
        var fingerprintBytes = SHA256.HashData(Encoding.UTF8.GetBytes(sessionEvidence));
        // The 32-byte digest becomes 64 hex characters, so the value is 68 characters long.
        return "FP2-" + Convert.ToHexString(fingerprintBytes);
    }

    // Machine name + operating system + install path, exactly what the legacy
    // fingerprint always hashed.
    private static string CreateLegacyFingerprint(IHostEnvironment environment)
    {
        var host = Environment.MachineName;
        var os = RuntimeInformation.OSDescription;
        // Lower-cased on every platform, unlike NormalizePath; it has to stay as it is for legacy
        // values to reproduce.
        var normalizedContentRoot = Path.GetFullPath(environment.ContentRootPath).ToLowerInvariant();
        var evidence = $"{host}|{os}|{normalizedContentRoot}";
        var fingerprintBytes = SHA256.HashData(Encoding.UTF8.GetBytes(evidence));
        // Only the first 32 hex characters (16 digest bytes) are kept: 'FP-' plus 32, so 35
        // characters in all.
        return "FP-" + Convert.ToHexString(fingerprintBytes)[..32];
    }

    /// <summary>Truncates a string to its maximum allowed length, or returns it unchanged when short enough.</summary>
    /// <param name="value">The string to truncate.</param>
    /// <param name="maxLength">The maximum length to keep.</param>
    /// <returns>The input truncated or unchanged.</returns>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];

    private static bool FixedTimeEquals(string? left, string right)
    {
        // A missing or empty recorded fingerprint never matches.
        if (string.IsNullOrEmpty(left)) return false;
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        // The byte comparison's time does not depend on where the values first differ.
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    private static string NormalizePath(string value)
    {
        // Full path without a trailing separator; upper-cased on Windows, whose paths
        // are case-insensitive.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        return OperatingSystem.IsWindows()
            ? normalized.ToUpperInvariant()
            : normalized;
    }

    private static void AddFileIdentity(ICollection<string> candidates, string path, string label, ILogger logger)
    {
        try
        {
            if (!File.Exists(path)) return;
            // Trimmed and lower-cased so a trailing newline or the case of hex letters does not
            // change the identity.
            var value = File.ReadAllText(path).Trim();
            if (!string.IsNullOrWhiteSpace(value))
                candidates.Add($"{label}:{value.ToLowerInvariant()}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable source is left out of the identity.
            logger.LogDebug("Machine identity source {Path} was unavailable: {Error}", path, ex.Message);
        }
    }

    private static string ReadMachineIdentity(ILogger logger)
    {
        var candidates = new List<string>();

        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var cryptography = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                // Only a non-blank string value counts; a missing key or another value type adds
                // nothing.
                if (cryptography?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                    candidates.Add($"windows-machine-guid:{guid.Trim().ToLowerInvariant()}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                logger.LogDebug("Windows machine identity was unavailable: {Error}", ex.Message);
            }
        }
        else
        {
            // Every source that reads is kept, not just the first, so a source appearing or
            // vanishing later changes the fingerprint.
            AddFileIdentity(candidates, "/etc/machine-id", "machine-id", logger);
            AddFileIdentity(candidates, "/var/lib/dbus/machine-id", "dbus-machine-id", logger);
            AddFileIdentity(candidates, "/sys/class/dmi/id/product_uuid", "dmi-product-uuid", logger);
        }

        // No machine identity at all: fall back to the machine name.
        if (candidates.Count == 0)
            candidates.Add($"machine-name:{Environment.MachineName.Trim().ToLowerInvariant()}");

        // Distinct, not sorted: the order is the readings' priority order.
        return string.Join('\n', candidates.Distinct(StringComparer.Ordinal));
    }
}
