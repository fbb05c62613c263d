namespace Zenvavel.Framework.Core.Updates;

/// <summary>One segment of a backup archive as its manifest records it.</summary>
public sealed record BackupSegmentInfo
{
    /// <summary>The id of the backup source that wrote the segment.</summary>
    public required string Id { get; init; }

    public string Title { get; init; } = string.Empty;

    /// <summary>The entry prefix the segment's files sit under inside the archive.</summary>
    public string EntryPrefix { get; init; } = string.Empty;

    public bool Encrypted { get; init; }

    public long ItemCount { get; init; }

    public long ByteSize { get; init; }

    /// <summary>Source-specific facts (e.g. <c>entry</c>, <c>format</c>, <c>tables</c>, <c>rows</c>).</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    /// <summary>The metadata value for a key, or null when the segment has none.</summary>
    public string? Meta(string key) => Metadata.TryGetValue(key, out var value) ? value : null;
}
