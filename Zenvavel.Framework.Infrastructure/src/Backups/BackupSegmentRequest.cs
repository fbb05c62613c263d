using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// SourceId, Title and EntryPrefix must be set in the initializer. The default Options map matches
/// keys case-insensitively, but a replacement dictionary keeps its own comparer. Progress defaults
/// to NullBackupProgress.Instance rather than null.
/// </summary>
public sealed record BackupSegmentRequest
{
    /// <summary>The ISqlBackupSource.Id this segment dumps.</summary>
    public required string SourceId { get; init; }

    /// <summary>Segment title shown in verification results, for example "Framework Database".</summary>
    public required string Title { get; init; }

    /// <summary>Top-level folder of the segment's payload entries. Must be unique across segments within a backup.</summary>
    public required string EntryPrefix { get; init; }

    /// <summary>Encrypt payload entries (the default).</summary>
    public bool Encrypt { get; init; } = true;

    /// <summary>Free-form options passed to the writer.</summary>
    public IReadOnlyDictionary<string, string> Options { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Progress callback for the current execution.</summary>
    public IBackupProgress Progress { get; init; } = NullBackupProgress.Instance;
}
