/*
 * Carries the choices posted when a backup is created: kind, segments and tables, format,
 * compression, an optional passphrase and note, and the destination with an optional remote target
 * id.
 */
using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Models;

/// <summary>
/// What the create-backup flow posts.
/// </summary>
public sealed class BackupCreateRequest
{
    public BackupKind Kind { get; set; }

    public string[] Segments { get; set; } = [];

    public DatabaseBackupFormat Format { get; set; }

    public string[] Tables { get; set; } = [];

    public bool ExcludeLogTables { get; set; }

    /// <summary>
    /// This is nullable, so a request may leave the level unset.
    /// </summary>
    public System.IO.Compression.CompressionLevel? Compression { get; set; }

    public string? Note { get; set; }

    public string? Passphrase { get; set; }

    public BackupDestinationKind Destination { get; set; }

    public Guid? RemoteTargetId { get; set; }
}
