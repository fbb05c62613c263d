namespace Zenvavel.Framework.Core.Extensions;

/// <summary>A demo content pack published with a package.</summary>
public sealed record ExtensionDemoPackInfo
{
    public required string Version { get; init; }

    public required string DownloadUrl { get; init; }

    public long FileSizeBytes { get; init; }

    public string? Sha256 { get; init; }
}
