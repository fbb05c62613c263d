/*
 * Records one backup run: the file it produced, its kind and status, size, encryption, manifest,
 * covered segments, destination and remote reference, any schedule that started it, and timing and
 * error details. SegmentIds decodes the comma-separated Segments string on every read. It trims
 * each entry and drops empty ones, so "database, files,,media" yields database, files and media. A
 * null, empty or blank string yields an empty list.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Backups.Domain;

/// <summary>
/// One backup run in the history — what kind, what destination, the
/// segments it covered, the outcome.
/// </summary>
[AuditedEntity]
public sealed class BackupRecord : Entity, IAuditable
{
    public required string FileName { get; set; }

    public BackupKind Kind { get; set; }

    public BackupRunStatus Status { get; set; }

    public long SizeBytes { get; set; }

    public bool IsEncrypted { get; set; }

    /// <summary>The manifest travelling with the file.</summary>
    public string? ManifestJson { get; set; }

    /// <summary>Comma-separated segment ids this run covered.</summary>
    public string Segments { get; set; } = string.Empty;

    public string ProductVersion { get; set; } = string.Empty;

    public BackupDestinationKind Destination { get; set; }

    public string? RemoteReference { get; set; }

    public Guid? RemoteTargetId { get; set; }

    public string? Note { get; set; }

    public bool IsAutomatic { get; set; }

    /// <summary>
    /// Stays null for runs not tied to a schedule, and is indexed together with StartedOnUtc.
    /// </summary>
    public Guid? ScheduleId { get; set; }

    public string? ErrorMessage { get; set; }

    public string StartedBy { get; set; } = string.Empty;

    public DateTimeOffset StartedOnUtc { get; set; }

    public DateTimeOffset? CompletedOnUtc { get; set; }

    public int DurationSeconds { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    /// <summary>The covered segments, decoded.</summary>
    public IReadOnlyList<string> SegmentIds =>

        string.IsNullOrWhiteSpace(Segments)
            ? []
            : [.. Segments.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
}
