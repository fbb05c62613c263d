using System.Security.Cryptography;
using System.Text.Json;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// In Development, seals the module folders whose manifest declares <c>"distribution": "developer-built"</c>
/// with the developer's own machine key, so a module being built locally loads as a developer build. The key
/// is never made here: without the developer's key file nothing is sealed. A folder sealed by anyone else is
/// never touched, and outside Development nothing is sealed.
/// </summary>
internal sealed class DeveloperBuildSealer
{
    private const string KeyFileName = "developer-signing-key.pem";

    private readonly ECDsa? _key;
    private readonly List<string> _sealed = [];
    private readonly List<string> _failures = [];

    private DeveloperBuildSealer(ECDsa? key, string? fingerprint)
    {
        _key = key;
        Fingerprint = fingerprint;
    }

    /// <summary>Whether this host seals developer builds: only in Development, with the developer's key file.</summary>
    public bool IsActive => _key is not null;

    /// <summary>The machine key's fingerprint, when active.</summary>
    public string? Fingerprint { get; }

    /// <summary>"id vversion" of every folder sealed at this start.</summary>
    public IReadOnlyList<string> Sealed => _sealed;

    /// <summary>The folders that could not be sealed, with the reason.</summary>
    public IReadOnlyList<string> Failures => _failures;

    public static DeveloperBuildSealer Resolve(IHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        if (!environment.IsDevelopment() || LoadMachineKey() is not { } key)
        {
            return new DeveloperBuildSealer(null, null);
        }

        return new DeveloperBuildSealer(key, DeveloperSigningKeys.TryFingerprint(key.ExportSubjectPublicKeyInfoPem()));
    }

    /// <summary>This machine's public key, when a developer build was ever sealed here; null outside Development.</summary>
    public static string? ReadMachinePublicKey(IHostEnvironment environment)
    {
        if (!environment.IsDevelopment() || !File.Exists(KeyPath))
        {
            return null;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(KeyPath));
            return key.ExportSubjectPublicKeyInfoPem();
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Seals each folder under <paramref name="root"/> whose <paramref name="manifestFileName"/> declares a
    /// developer build; <paramref name="identityOf"/> gives its (id, version), or null for an unreadable manifest.
    /// </summary>
    public void SealAll(string root, string manifestFileName, Func<string, (string Id, string Version)?> identityOf)
    {
        ArgumentNullException.ThrowIfNull(identityOf);

        if (_key is null || !Directory.Exists(root))
        {
            return;
        }

        foreach (var directory in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
        {
            if (!DeclaresDeveloperBuild(Path.Combine(directory, manifestFileName)) || identityOf(directory) is not { } identity)
            {
                continue;
            }

            // Another signer's seal stays as it is; only this machine's own developer seal is renewed.
            if (ModuleSealDocument.TryRead(directory, out var readError) is { } existing
                && (existing.Document.Signer != Fingerprint || ModuleDistributions.Parse(existing.Document.Distribution) != ModuleDistribution.DeveloperBuilt))
            {
                continue;
            }

            if (readError is not null && File.Exists(Path.Combine(directory, ModulePackageSeal.FileName)))
            {
                _failures.Add(Path.GetFileName(directory) + ": " + readError);
                continue;
            }

            try
            {
                var kind = manifestFileName.StartsWith("theme", StringComparison.OrdinalIgnoreCase) ? ExtensionKind.Theme : ExtensionKind.Plugin;
                new ModuleSealDocument(
                    ModuleSealDocument.CurrentSchemaVersion,
                    ModuleSealDocument.KindName(kind),
                    identity.Id,
                    identity.Version,
                    ModuleDistribution.DeveloperBuilt.Format(),
                    Fingerprint,
                    ModuleSealDocument.Inventory(directory)).Write(directory, _key);
                _sealed.Add(identity.Id + " v" + identity.Version);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
            {
                _failures.Add(identity.Id + ": " + exception.Message);
            }
        }
    }

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Zenvavel", KeyFileName);

    private static bool DeclaresDeveloperBuild(string manifestPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath), ModuleManifestValidation.DocumentOptions);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.EnumerateObject().Any(property =>
                    property.Name.Equals("distribution", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String
                    && ModuleDistributions.Parse(property.Value.GetString()) == ModuleDistribution.DeveloperBuilt);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static ECDsa? LoadMachineKey()
    {
        if (!File.Exists(KeyPath))
        {
            return null;
        }

        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(KeyPath));
        return key;
    }
}
