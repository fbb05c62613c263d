namespace Zenvavel.Framework.Core.Backups;

/// <summary>The product that wrote an archive.</summary>
public sealed record BackupProductInfo
{
    public string Code { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public int ArchiveSchemaVersion { get; init; }
}

/// <summary>The site an archive was taken from.</summary>
public sealed record BackupSiteInfo
{
    public string? Title { get; init; }

    public string? Culture { get; init; }
}

/// <summary>One payload entry of an archive: its path, the segment it belongs to, its plain size and the SHA-256 of its stored bytes.</summary>
public sealed record BackupManifestEntry(string Path, string Segment, long Size, string Sha256, bool Encrypted);
