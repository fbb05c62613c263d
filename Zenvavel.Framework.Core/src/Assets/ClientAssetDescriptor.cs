namespace Zenvavel.Framework.Core.Assets;

/// <summary>A named client-side package, its provenance and its files.</summary>
public sealed record ClientAssetDescriptor
{
    public required string Name { get; init; }

    public required string Version { get; init; }

    public required string License { get; init; }

    public IReadOnlyList<string> Dependencies { get; init; } = [];

    public IReadOnlyList<ClientAssetFile> Files { get; init; } = [];
}
