using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Models;

/// <summary>
/// The create-backup screen model: what a backup consists of, the concrete
/// database tables, and where the result may go.
/// </summary>
public sealed record BackupCreateViewModel
{
    public IReadOnlyList<BackupSegmentOption> Segments { get; init; } = [];

    public IReadOnlyList<BackupSelectableItem> Tables { get; init; } = [];

    /// <summary>
    /// Free space in bytes on the local storage volume, shown so the user can weigh it against the
    /// estimates.
    /// </summary>
    public long FreeDiskBytes { get; init; }

    public required string StoragePath { get; init; }

    /// <summary>
    /// Named tuples carry only id and display name; the id is what comes back as the request's
    /// remote target id.
    /// </summary>
    public IReadOnlyList<(Guid Id, string Name)> RemoteTargets { get; init; } = [];
}
