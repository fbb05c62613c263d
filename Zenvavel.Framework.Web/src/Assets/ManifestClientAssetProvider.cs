/*
 * Loads the client asset list from a JSON manifest embedded in this assembly and exposes it
 * through GetAssets. The manifest is deserialized into the three manifest records below, checked
 * for its schema number, and then mapped to ClientAssetDescriptor and ClientAssetFile values. The
 * result is built once and shared by every caller.
 */
using Zenvavel.Framework.Core.Assets;
using System.Reflection;
using System.Text.Json;

namespace Zenvavel.Framework.Web.Assets;

internal sealed class ManifestClientAssetProvider : IClientAssetProvider
{
    /// <summary>
    /// Exactly one resource name may end with this suffix. SingleOrDefault throws if several match,
    /// and a missing one hits the explicit throw below.
    /// </summary>
    private const string ResourceSuffix = ".Assets.client-assets.json";

    /// <summary>
    /// ExecutionAndPublication runs Load once even when the first calls arrive concurrently. If
    /// Load throws, the Lazy keeps that exception and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ClientAssetDescriptor>> Assets = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    public IEnumerable<ClientAssetDescriptor> GetAssets() => Assets.Value;

    private static IReadOnlyList<ClientAssetDescriptor> Load()
    {
        var assembly = typeof(ManifestClientAssetProvider).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The embedded client-assets manifest was not found.");

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The embedded client-assets manifest could not be opened.");

        var manifest = JsonSerializer.Deserialize(stream, ClientAssetManifestJsonContext.Default.ClientAssetManifest)
            ?? throw new InvalidOperationException("The client-assets manifest is empty.");
        // Only schema 1 is accepted, so a manifest with any other number fails before any mapping
        // is done.
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidOperationException($"Unsupported client-assets manifest schema '{manifest.SchemaVersion}'.");
        }

        // Files whose Kind is neither "style" nor "script" are dropped, so a "font" entry never
        // becomes a ClientAssetFile. Direction maps "ltr" and "rtl" exactly, and anything else,
        // null included, becomes Any.
        return [.. manifest.Packages.Select(package => new ClientAssetDescriptor
        {
            Name = package.Name,
            Version = package.Version,
            License = package.License,
            Dependencies = package.Dependencies,
            Files = [.. package.Files
                .Where(file => file.Kind is "style" or "script")
                .Select(file => new ClientAssetFile
                {
                    Path = file.PublicPath,
                    Kind = file.Kind == "style" ? ClientAssetKind.Stylesheet : ClientAssetKind.Javascript,
                    Direction = file.Direction switch
                    {
                        "ltr" => ClientAssetDirection.Ltr,
                        "rtl" => ClientAssetDirection.Rtl,
                        _ => ClientAssetDirection.Any
                    },
                    Defer = file.Defer,
                    IsModule = file.Module,
                    Media = file.Media
                })]
        })];
    }
}

internal sealed record ClientAssetManifest
{
    public int SchemaVersion { get; init; }

    public IReadOnlyList<ClientAssetPackageManifest> Packages { get; init; } = [];
}

internal sealed record ClientAssetPackageManifest
{
    public required string Name { get; init; }

    public required string NpmPackage { get; init; }

    public required string Version { get; init; }

    public required string License { get; init; }

    public IReadOnlyList<string> Dependencies { get; init; } = [];

    public IReadOnlyList<ClientAssetFileManifest> Files { get; init; } = [];
}

internal sealed record ClientAssetFileManifest
{
    public required string Source { get; init; }

    public required string PublicPath { get; init; }

    public required string Kind { get; init; }

    public string? Direction { get; init; }

    /// <summary>
    /// Defaults to true, so a file entry that has no defer value is loaded deferred.
    /// </summary>
    public bool Defer { get; init; } = true;

    public bool Module { get; init; }

    public string? Media { get; init; }
}
