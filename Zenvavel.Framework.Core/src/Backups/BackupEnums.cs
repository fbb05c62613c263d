namespace Zenvavel.Framework.Core.Backups;

/// <summary>What a backup was taken for; a label on the archive and its history row.</summary>
public enum BackupKind
{
    Full,
    Database,
    /// <summary>The safety copy taken just before a restore.</summary>
    Differential,
    /// <summary>A package built to move the site to another host.</summary>
    Transfer,
}

/// <summary>Where a finished archive is kept.</summary>
public enum BackupDestinationKind
{
    /// <summary>The site's own backup folder on the server.</summary>
    Local,
    /// <summary>A configured remote destination (SFTP, FTP, S3, ...), as well as the local folder.</summary>
    RemoteTarget,
}

public enum BackupRunStatus
{
    Running,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>The step a backup or restore run is on.</summary>
public enum BackupStage
{
    Idle,
    Starting,
    DumpingDatabase,
    Exporting,
    Packaging,
    Uploading,
    Verifying,
    Restoring,
    Restarting,
    Finalizing,
    Completed,
    Failed,
}

/// <summary>How the database segment is written.</summary>
public enum DatabaseBackupFormat
{
    /// <summary>The portable table dump (<c>.pbd</c>), restorable from the panel.</summary>
    SqlCopy,
    /// <summary>A script of INSERT statements (<c>.sql</c>), restored by hand.</summary>
    Script,
    /// <summary>The database server's own backup file (<c>.bak</c>).</summary>
    Native,
}

public static class DatabaseBackupFormats
{
    /// <summary>
    /// The names the schedules use for <see cref="DatabaseBackupFormat.Native"/>: the server's own copy of
    /// the whole database, compressed where the server allows it (the dumper asks for COMPRESSION).
    /// </summary>
    extension(DatabaseBackupFormat)
    {
        public static DatabaseBackupFormat NativeCompressed => DatabaseBackupFormat.Native;

        public static DatabaseBackupFormat Sqlite => DatabaseBackupFormat.Native;
    }
}

/// <summary>How a table-dump restore uses transactions.</summary>
public enum DatabaseRestoreTransactionMode
{
    /// <summary>All tables in one transaction: all or nothing, but a large log.</summary>
    SingleTransaction,
    /// <summary>One transaction per table: a smaller log, but no rollback of earlier tables.</summary>
    PerTable,
}

public enum BackupStorageFieldType
{
    Text,
    Number,
    Secret,
    TextArea,
    Boolean,
}
