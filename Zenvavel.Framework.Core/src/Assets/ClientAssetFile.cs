namespace Zenvavel.Framework.Core.Assets;

/// <summary>One file of a client asset package, addressed by a root-relative path.</summary>
public sealed record ClientAssetFile
{
    public required string Path { get; init; }

    public ClientAssetKind Kind { get; init; }

    public ClientAssetDirection Direction { get; init; }

    /// <summary>Scripts defer unless told otherwise.</summary>
    public bool Defer { get; init; } = true;

    public bool IsModule { get; init; }

    public string? Media { get; init; }
}
