/*
 * Describes one automatic backup job: what it backs up, its recurrence, how many backups it keeps,
 * its notification choices, and the running state of its last result. Segments and Tables are
 * stored as comma-separated strings. On each read they are decoded into SegmentIds and TableNames,
 * which trim entries and drop blanks. Recurrence builds a fresh RecurrenceSchedule from the flat
 * recurrence fields every time it is read.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Scheduling;

namespace Zenvavel.Platform.Features.Backups.Domain;

/// <summary>
/// One automatic-backup job: what to back up, how often, starting when, keeping
/// how many.
/// </summary>
[AuditedEntity]
public sealed class BackupSchedule : Entity, IAuditable, ISoftDelete
{
    public required string Name { get; set; }

    public BackupKind Kind { get; set; }

    /// <summary>
    /// With the default Segments value of "database", this yields a single id, database.
    /// </summary>
    public IReadOnlyList<string> SegmentIds =>

        string.IsNullOrWhiteSpace(Segments)
            ? []
            : [.. Segments.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    public DatabaseBackupFormat Format { get; set; }

    public IReadOnlyList<string> TableNames =>

        string.IsNullOrWhiteSpace(Tables)
            ? []
            : [.. Tables.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    /// <summary>
    /// A null or blank value makes TableNames empty, whereas Segments defaults to database.
    /// </summary>
    public string? Tables { get; set; }
    public bool ExcludeLogTables { get; set; }

    public string? Compression { get; set; }   // CompressionLevel moniker

    public string? ProtectedPassphrase { get; set; }

    public string? NotifyEmail { get; set; }

    public bool IsEnabled { get; set; } = true;

    public DateTimeOffset? NextRunUtc { get; set; }
    public DateTimeOffset? LastRunUtc { get; set; }

    public BackupRunStatus? LastStatus { get; set; }
    public string? LastError { get; set; }

    public int ConsecutiveFailures { get; set; }
    public int RunCount { get; set; }

    public byte[]? RowVersion { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset? DeletedOnUtc { get; set; }

    /// <summary>When the job fires.</summary>
    public RecurrenceKind RecurrenceKind { get; set; } = RecurrenceKind.Daily;

    public int IntervalMinutes { get; set; } = 1440;  // 24h
    /// <summary>
    /// Recurrence reads this as hours and minutes, so 870 becomes 14:30. A value below 0, or at or
    /// above 1440, makes the TimeOnly constructor throw when Recurrence is read.
    /// </summary>
    public int TimeOfDayMinutes { get; set; } = 120;  // 02:00

    public RecurrenceDays Days { get; set; } = RecurrenceDays.EveryDay;

    /// <summary>
    /// Recurrence passes this through unchanged, and nothing here checks its range.
    /// </summary>
    public int DayOfMonth { get; set; } = 1;

    /// <summary>Composed on demand from the recurrence fields.</summary>
    public RecurrenceSchedule Recurrence => new()
    {
        Kind = this.RecurrenceKind,
        IntervalMinutes = this.IntervalMinutes,
        TimeOfDay = new TimeOnly(this.TimeOfDayMinutes / 60, this.TimeOfDayMinutes % 60),
        Days = this.Days,
        DayOfMonth = this.DayOfMonth,
    };

    /// <summary>
    /// How many recent automatic backups to keep.
    /// </summary>
    public int RetentionCount { get; set; } = 7;

    /// <summary>Comma-separated segment ids.</summary>
    public string Segments { get; set; } = "database";

    public bool NotifyOnFailure { get; set; } = true;
}
