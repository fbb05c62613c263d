/*
 * Read-only display data for the backup schedule list, with one item per schedule giving its
 * recurrence, segments, retention and last-run results, plus a busy flag for the list as a whole.
 */
using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Models;

public sealed record BackupScheduleListViewModel
{
    public IReadOnlyList<BackupScheduleListItem> Schedules { get; init; } = [];
    public bool IsBusy { get; init; }
}

public sealed record BackupScheduleListItem
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public bool IsEnabled { get; init; }
    public required string Recurrence { get; init; }
    public IReadOnlyList<string> Segments { get; init; } = [];
    public bool IsEncrypted { get; init; }
    public int RetentionCount { get; init; }
    /// <summary>
    /// These run fields can be null, which keeps "no value" apart from a default date or status.
    /// </summary>
    public DateTimeOffset? NextRunUtc { get; init; }
    public DateTimeOffset? LastRunUtc { get; init; }
    public BackupRunStatus? LastStatus { get; init; }
    public string? LastError { get; init; }
    public int ConsecutiveFailures { get; init; }
    public int RunCount { get; init; }
}
