using Zenvavel.Framework.Core.Plugins;

using System.Security.Cryptography;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>Checks a plugin's catalog entry against the entry assembly it names.</summary>
/// <remarks>
/// Signature verification is not part of this implementation; only the declared SHA-256 digest of the
/// entry assembly is checked.
/// </remarks>
public static class PluginIntegrityVerifier
{
    /// <summary>Compares the entry assembly on disk against <paramref name="descriptor"/>'s digest.</summary>
    public static PluginIntegrity Verify(PluginDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        var declared = descriptor.Sha256;
        // A whitespace-only digest counts as absent, the same as null or empty.
        if (string.IsNullOrWhiteSpace(declared))
        {
            if (!string.IsNullOrWhiteSpace(descriptor.SignerFingerprint))
            {
                // A declared signer's signature is not checked here, and there is no digest to check
                // instead, so the entry assembly cannot be vouched for.
                return PluginIntegrity.Unverified;
            }
            // Nothing to check against. Distinct from Unverified on purpose: this is a plugin the
            // catalog knows about and offered without a digest, which is the unsigned-but-known case.
            return PluginIntegrity.NotSigned;
        }

        // Without both parts no file path exists, so this is reported as unverifiable rather than
        // as a mismatch.
        if (string.IsNullOrWhiteSpace(descriptor.Directory) || string.IsNullOrWhiteSpace(descriptor.EntryAssembly))
        {
            return PluginIntegrity.Unverified;
        }

        // If EntryAssembly is an absolute path, Path.Combine returns it and ignores Directory.
        var assembly = Path.Combine(descriptor.Directory, descriptor.EntryAssembly);
        if (!File.Exists(assembly))
        {
            // Named in the catalog but absent from disk: an install that is short a file, not one that
            // disagrees about its contents.
            return PluginIntegrity.Unverified;
        }

        string actual;
        try
        {
            using var stream = File.OpenRead(assembly);
            // ToHexString yields 64 uppercase hex characters; comparison below ignores case, so a
            // lowercase declared digest still matches.
            actual = Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (IOException)
        {
            // Locked by another process or mid-replacement. Reported as a state, not a successful read
            // of unrelated content, so the caller finds out rather than treating this as clean.
            return PluginIntegrity.Unverified;
        }

        // Valid only when the normalized declared digest equals the computed one exactly; any
        // other content, including a wrong length, is Invalid.
        return string.Equals(actual, Normalize(declared), StringComparison.OrdinalIgnoreCase)
            ? PluginIntegrity.Valid
            : PluginIntegrity.Invalid;
    }

    /// <summary>Catalogs are not consistent about being hex or colon-separated or oddly padded.</summary>
    private static string Normalize(string hash)
        => hash.Replace(":", string.Empty, StringComparison.Ordinal)
               .Replace(" ", string.Empty, StringComparison.Ordinal)
               .Replace("-", string.Empty, StringComparison.Ordinal)
               .Trim();
}
