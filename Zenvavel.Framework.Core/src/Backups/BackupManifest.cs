using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Core.Backups;

/// <summary>What an archive says about itself: who wrote it, when, from where, and which segments it holds.</summary>
public sealed record BackupManifest
{
    public Guid Id { get; init; }

    public BackupKind Kind { get; init; }

    public DateTime CreatedAtUtc { get; init; }

    public string? CreatedBy { get; init; }

    public string? Note { get; init; }

    public BackupProductInfo Product { get; init; } = new();

    public BackupSiteInfo Site { get; init; } = new();

    public IReadOnlyList<BackupSegmentInfo> Segments { get; init; } = [];

    /// <summary>Whether any segment is encrypted, so a passphrase is needed to restore.</summary>
    public bool IsEncrypted { get; init; }

    /// <summary>Logical path of a nested payload archive, if any.</summary>
    public string? NestedPayload { get; init; }

    public bool? NestedPayloadEncrypted { get; init; }

    /// <summary>Every payload entry the archive holds.</summary>
    public IReadOnlyList<BackupManifestEntry> Entries { get; init; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasNestedPayload => !string.IsNullOrEmpty(NestedPayload);

    public bool HasSegment(string id) => Segments.Any(segment => string.Equals(segment.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The segment with <paramref name="id"/>; throws when the archive has none.</summary>
    public BackupSegmentInfo Segment(string id) =>
        Segments.FirstOrDefault(segment => string.Equals(segment.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException($"The archive has no '{id}' segment.");
}
