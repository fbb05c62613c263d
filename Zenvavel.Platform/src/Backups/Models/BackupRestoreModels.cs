/*
 * Data shapes for restoring one stored backup: a view model describing the backup and its
 * restorable segments, a request holding the user's restore choices, and a preview of errors,
 * warnings, steps and tables to check before going ahead.
 */
using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Models;

public sealed record BackupRestoreViewModel
{
    public required Guid RecordId { get; init; }
    public required string FileName { get; init; }
    public required BackupKind Kind { get; init; }
    public bool IsEncrypted { get; init; }
    public long SizeBytes { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }

    public string? SourceSite { get; init; }
    public string SourceVersion { get; init; } = string.Empty;
    public string CurrentVersion { get; init; } = string.Empty;
    /// <summary>
    /// True only when a source version is recorded and differs from the current one by exact,
    /// case-sensitive comparison, so "2.1" against "2.1.0" counts as different, while an empty
    /// SourceVersion never does.
    /// </summary>
    public bool VersionDiffers =>
        !string.IsNullOrEmpty(SourceVersion) &&
        !string.Equals(SourceVersion, CurrentVersion, StringComparison.Ordinal);

    public IReadOnlyList<RestoreSegmentOption> Segments { get; init; } = [];

    public bool CanRestart { get; init; }
}

public sealed class BackupRestoreRequest
{
    public string? Passphrase { get; set; }
    public string[] Segments { get; set; } = [];
    public bool ReplaceFiles { get; set; }
    public DatabaseRestoreTransactionMode TransactionMode { get; set; }
    /// <summary>
    /// Both this flag and RestartAfter start as true, so a request that never sets them keeps both
    /// on.
    /// </summary>
    public bool SafetyBackup { get; set; } = true;
    public bool RestartAfter { get; set; } = true;
}

public sealed record BackupRestorePreview
{
    public bool CanProceed { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<string> Steps { get; init; } = [];
    public IReadOnlyList<string> Tables { get; init; } = [];
}
