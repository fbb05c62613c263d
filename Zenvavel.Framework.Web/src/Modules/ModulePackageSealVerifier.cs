/*
 * Decides whether a module folder may load by checking it against its seal and returns a result
 * carrying the distribution and signer. The checks run in a fixed order: read the seal, match
 * kind, id and version, agree with the manifest's distribution, verify the signer that
 * distribution requires, then compare the file inventory. The first check that fails returns an
 * invalid result with its reason. A folder with no seal at all passes only when allowUnsigned is
 * set and the unsigned policy admits the package, and it is then reported as a developer build.
 */
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Updates;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// Checks a module folder against its seal: the seal names this package and version, is signed by the
/// signer its distribution requires, and lists exactly the files on disk with their sizes and hashes.
/// Official packages are signed by the version-control service's key; developer builds only by this
/// machine's key and only in Development; private packages by a registered developer key.
/// </summary>
internal static class ModulePackageSealVerifier
{
    /// <param name="allowUnsigned">Whether a folder without a seal may be admitted by <paramref name="unsignedPolicy"/>; never for uploads.</param>
    /// <param name="declaredDistribution">The distribution the manifest declares; the seal must agree.</param>
    public static ModuleSealResult Verify(
        ExtensionKind kind,
        string directory,
        string packageId,
        string version,
        string? entryAssembly,
        IConfiguration configuration,
        IHostEnvironment environment,
        UnsignedModulePolicy unsignedPolicy,
        bool allowUnsigned,
        ModuleDistribution declaredDistribution)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(unsignedPolicy);

        // TryRead returns null both when the seal is absent and when it is unreadable; a non-null
        // readError marks a seal file that exists but failed to read, and that is never waived by
        // allowUnsigned.
        if (ModuleSealDocument.TryRead(directory, out var readError) is not { } seal)
        {
            if (readError is not null)
            {
                return ModuleSealResult.Invalid(readError, declaredDistribution);
            }

            if (!allowUnsigned)
            {
                return ModuleSealResult.Invalid("the package carries no seal (" + ModulePackageSeal.FileName + ")", declaredDistribution);
            }

            // The Development-only waiver: an unsealed folder loads as a developer build.
            return unsignedPolicy.TryAdmit(packageId, out var refusal)
                ? new ModuleSealResult(true, null, ModuleDistribution.DeveloperBuilt, null)
                : ModuleSealResult.Invalid(refusal ?? "the package carries no seal", declaredDistribution);
        }

        var document = seal.Document;
        // The comparisons are ordinal, so a seal for version "1.0.0" does not cover a manifest
        // saying "1.0.00", and an id that differs only in case is refused.
        if (!string.Equals(document.Kind, ModuleSealDocument.KindName(kind), StringComparison.Ordinal)
            || !string.Equals(document.PackageId, packageId, StringComparison.Ordinal)
            || !string.Equals(document.Version, version, StringComparison.Ordinal))
        {
            return ModuleSealResult.Invalid("the seal belongs to another package or version", declaredDistribution);
        }

        // The seal's distribution chooses which key must have signed, so it has to equal the
        // manifest's claim before the signer is checked.
        var distribution = ModuleDistributions.Parse(document.Distribution);
        if (distribution != declaredDistribution)
        {
            return ModuleSealResult.Invalid("the manifest's distribution differs from the seal's", declaredDistribution);
        }

        if (VerifySigner(distribution, document.Signer, seal.Hash, seal.Signature, configuration, environment) is { } signerError)
        {
            return ModuleSealResult.Invalid(signerError, distribution);
        }

        if (VerifyInventory(directory, document.Files, entryAssembly) is { } inventoryError)
        {
            return ModuleSealResult.Invalid(inventoryError, distribution);
        }

        return new ModuleSealResult(true, null, distribution, document.Signer);
    }

    /// <summary>
    /// Returns null when the signature verifies and otherwise a reason; the hash is the SHA-256 of
    /// the raw document bytes as read, so the signature covers those exact bytes.
    /// </summary>
    private static string? VerifySigner(
        ModuleDistribution distribution, string? signer, byte[] hash, byte[] signature, IConfiguration configuration, IHostEnvironment environment)
    {
        switch (distribution)
        {
            // The official trust anchor is rebuilt from the Zenvavel:Updates section on each call.
            case ModuleDistribution.Official:
                var options = configuration.GetSection("Zenvavel:Updates").Get<UpdateOptions>() ?? new UpdateOptions();
                return new UpdateTrustAnchor(new StaticOptionsMonitor<UpdateOptions>(options)).VerifyHash(hash, signature)
                    ? null
                    : "the seal is not signed by the version-control service";
            case ModuleDistribution.DeveloperBuilt:
                if (!environment.IsDevelopment())
                {
                    return "developer builds load only in Development";
                }

                // Resolve adds the machine key only when no configured key has the same
                // fingerprint, so if this machine's key is also registered, Find returns the
                // non-local entry and the developer build is refused.
                var local = DeveloperSigningKeys.Resolve(configuration, environment).Find(signer);
                return local is { IsMachineLocal: true } && DeveloperSigningKeys.VerifyHash(local, hash, signature)
                    ? null
                    : "the developer build is not signed by this machine's key";
            default:
                // Every other distribution accepts any resolved key, which in Development includes
                // this machine's own key.
                var key = DeveloperSigningKeys.Resolve(configuration, environment).Find(signer);
                return key is not null && DeveloperSigningKeys.VerifyHash(key, hash, signature)
                    ? null
                    : "the seal is not signed by a registered developer key";
        }
    }

    /// <summary>
    /// Inventory excludes the seal file and sorts ordinally, and the sealed list is sorted the same
    /// way, so entries pair up by index: a sealed [b.dll, a.json] becomes [a.json, b.dll], matching
    /// the order on disk.
    /// </summary>
    private static string? VerifyInventory(string directory, IReadOnlyList<ModuleSealFile> sealedFiles, string? entryAssembly)
    {
        var actual = ModuleSealDocument.Inventory(directory);
        var expected = sealedFiles.OrderBy(file => file.Path, StringComparer.Ordinal).ToArray();
        // A count mismatch catches any file that was added or removed; an entry that differs
        // reports the sealed path at that index.
        if (actual.Count != expected.Length)
        {
            return "the folder's files differ from the sealed inventory";
        }

        for (var index = 0; index < expected.Length; index++)
        {
            // Hashes compare ignoring case, because Inventory writes lower-case hex while the seal
            // may carry either case.
            if (!string.Equals(actual[index].Path, expected[index].Path, StringComparison.Ordinal)
                || actual[index].Size != expected[index].Size
                || !string.Equals(actual[index].Sha256, expected[index].Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return "the file '" + expected[index].Path + "' differs from the sealed inventory";
            }
        }

        // The lists already match at this point, so this also proves the entry assembly exists on
        // disk and is covered by the signature.
        if (!string.IsNullOrWhiteSpace(entryAssembly) && !expected.Any(file => string.Equals(file.Path, entryAssembly, StringComparison.Ordinal)))
        {
            return "the entry assembly is not part of the sealed inventory";
        }

        return null;
    }
}
