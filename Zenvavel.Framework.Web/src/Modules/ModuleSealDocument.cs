using System.Security.Cryptography;
using System.Text.Json;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// The seal a module folder carries (<see cref="ModulePackageSeal.FileName"/>): a document listing every
/// file of the folder with its size and SHA-256, and an ECDSA P-256 signature over the document's SHA-256.
/// The version-control service signs official packages; developer keys sign developer packages.
/// </summary>
internal sealed record ModuleSealDocument(
    int SchemaVersion,
    string Kind,
    string PackageId,
    string Version,
    string Distribution,
    string? Signer,
    IReadOnlyList<ModuleSealFile> Files)
{
    public const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string KindName(ExtensionKind kind) => kind == ExtensionKind.Theme ? "theme" : "plugin";

    /// <summary>Every file under <paramref name="directory"/> except the seal, ordered ordinally by '/'-separated path.</summary>
    public static IReadOnlyList<ModuleSealFile> Inventory(string directory)
    {
        var files = new List<ModuleSealFile>();
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(directory, file).Replace('\\', '/');
            if (ModulePackageSeal.IsSealFile(relative))
            {
                continue;
            }

            using var stream = File.OpenRead(file);
            files.Add(new ModuleSealFile(relative, stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()));
        }

        return [.. files.OrderBy(file => file.Path, StringComparer.Ordinal)];
    }

    /// <summary>Writes the seal signed with <paramref name="key"/>.</summary>
    public void Write(string directory, ECDsa key)
    {
        var document = JsonSerializer.SerializeToUtf8Bytes(this, Json);
        var signature = key.SignHash(SHA256.HashData(document));
        var envelope = new Envelope(Convert.ToBase64String(document), Convert.ToBase64String(signature));
        File.WriteAllBytes(Path.Combine(directory, ModulePackageSeal.FileName), JsonSerializer.SerializeToUtf8Bytes(envelope, Json));
    }

    /// <summary>Reads the seal of <paramref name="directory"/>: the document, its SHA-256 and the signature; null when absent or unreadable.</summary>
    public static (ModuleSealDocument Document, byte[] Hash, byte[] Signature)? TryRead(string directory, out string? error)
    {
        var path = Path.Combine(directory, ModulePackageSeal.FileName);
        error = null;
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllBytes(path), Json);
            if (envelope?.Document is null || envelope.Signature is null)
            {
                error = "the seal is incomplete";
                return null;
            }

            var raw = Convert.FromBase64String(envelope.Document);
            var document = JsonSerializer.Deserialize<ModuleSealDocument>(raw, Json);
            if (document is null || document.SchemaVersion != CurrentSchemaVersion || document.Files is null)
            {
                error = "the seal has an unknown format";
                return null;
            }

            return (document, SHA256.HashData(raw), Convert.FromBase64String(envelope.Signature));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or IOException or UnauthorizedAccessException)
        {
            error = "the seal is unreadable: " + exception.Message;
            return null;
        }
    }

    private sealed record Envelope(string? Document, string? Signature);
}

internal sealed record ModuleSealFile(string Path, long Size, string Sha256);
