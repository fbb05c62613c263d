namespace Zenvavel.Framework.Core.Backups;

/// <summary>One source chosen for a backup, with its options (format, tables, ...).</summary>
public sealed record BackupSegmentSelection
{
    public required string SourceId { get; init; }

    public IReadOnlyDictionary<string, string?> Options { get; init; } =
        new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
}
