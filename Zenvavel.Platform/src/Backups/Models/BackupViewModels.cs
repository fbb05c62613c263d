using System;
using System.Collections.Generic;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Platform.Features.Backups.Models;

/// <summary>One row of the backup history list.</summary>
public sealed record BackupListItem
{
    public required Guid Id { get; init; }

    public required string FileName { get; init; }

    public required BackupKind Kind { get; init; }

    public required BackupRunStatus Status { get; init; }

    /// <summary>The segments the archive contains.</summary>
    public IReadOnlyList<string> Segments { get; init; } = [];

    public long SizeBytes { get; init; }

    public bool IsEncrypted { get; init; }

    public bool IsAutomatic { get; init; }

    public string? Note { get; init; }

    /// <summary>
    /// Set when the run failed, so the history row can show why.
    /// </summary>
    public string? ErrorMessage { get; init; }

    public string? StartedBy { get; init; }

    public string ProductVersion { get; init; } = string.Empty;

    public DateTimeOffset StartedOnUtc { get; init; }

    /// <summary>
    /// Whole seconds from start to finish, shown as the backup's duration.
    /// </summary>
    public int DurationSeconds { get; init; }

    /// <summary>False once the archive file is no longer on disk.</summary>
    public bool FileExists { get; init; }
}

/// <summary>The backup page: recent backups, storage figures, and retention.</summary>
public sealed record BackupHistoryViewModel
{
    public required PagedResult<BackupListItem> Backups { get; init; }

    public required string StoragePath { get; init; }

    public long TotalBytes { get; init; }

    /// <summary>
    /// Free space on the disk that holds StoragePath, shown next to TotalBytes so the administrator
    /// can judge remaining room.
    /// </summary>
    public long FreeDiskBytes { get; init; }

    /// <summary>
    /// The retention count shown on the history page with the list of backups.
    /// </summary>
    public int RetentionCount { get; init; }

    /// <summary>
    /// True while a backup is in progress, so the page can reflect the running state.
    /// </summary>
    public bool IsRunning { get; init; }
}
