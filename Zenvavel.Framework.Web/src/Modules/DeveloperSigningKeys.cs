using System.Security.Cryptography;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// The developer keys trusted for privately signed modules: those registered under
/// <c>Zenvavel:Developer:TrustedKeys</c> (label and publicKey pairs), and in Development also this
/// machine's own key that signs developer builds.
/// </summary>
public sealed class DeveloperSigningKeys
{
    public const string TrustedKeysSection = "Zenvavel:Developer:TrustedKeys";

    private DeveloperSigningKeys(IReadOnlyList<DeveloperSigningKey> keys) => Keys = keys;

    public IReadOnlyList<DeveloperSigningKey> Keys { get; }

    public DeveloperSigningKey? Find(string? fingerprint) =>
        string.IsNullOrWhiteSpace(fingerprint)
            ? null
            : Keys.FirstOrDefault(key => key.Fingerprint.Equals(fingerprint, StringComparison.Ordinal));

    public static DeveloperSigningKeys Resolve(IConfiguration configuration, IHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        var keys = new List<DeveloperSigningKey>();
        foreach (var entry in configuration.GetSection(TrustedKeysSection).GetChildren())
        {
            var pem = entry["publicKey"]?.Trim();
            if (string.IsNullOrEmpty(pem) || TryFingerprint(pem) is not { } fingerprint
                || keys.Any(key => key.Fingerprint == fingerprint))
            {
                continue;
            }

            var label = entry["label"]?.Trim();
            keys.Add(new DeveloperSigningKey(string.IsNullOrEmpty(label) ? fingerprint : label, pem, fingerprint, IsMachineLocal: false));
        }

        // The machine key exists only where a developer build was sealed, and counts only in Development.
        if (environment.IsDevelopment() && DeveloperBuildSealer.ReadMachinePublicKey(environment) is { } local
            && TryFingerprint(local) is { } localFingerprint && keys.All(key => key.Fingerprint != localFingerprint))
        {
            keys.Add(new DeveloperSigningKey("This machine (developer builds)", local, localFingerprint, IsMachineLocal: true));
        }

        return new DeveloperSigningKeys(keys);
    }

    /// <summary>The lower-case hex SHA-256 of the key's SubjectPublicKeyInfo, or null when the PEM is no EC public key.</summary>
    public static string? TryFingerprint(string? publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return null;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether <paramref name="signature"/> over <paramref name="hash"/> verifies with <paramref name="key"/>.</summary>
    internal static bool VerifyHash(DeveloperSigningKey key, byte[] hash, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(key.PublicKeyPem);
            return ecdsa.VerifyHash(hash, signature);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return false;
        }
    }
}
