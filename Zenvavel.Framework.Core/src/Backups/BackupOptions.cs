namespace Zenvavel.Framework.Core.Backups;

/// <summary>Backup settings, section <c>Zenvavel:Backups</c>.</summary>
public sealed class BackupOptions
{
    /// <summary>Folder of the archives; relative paths are read against the content root.</summary>
    public string RootPath { get; set; } = "App_Data/backups";

    /// <summary>Folder runs stage their work in; blank means <c>_work</c> under the root.</summary>
    public string? WorkPath { get; set; }

    /// <summary>Database schemas never backed up.</summary>
    public string[]? ExcludedSchemas { get; set; }

    /// <summary>Tables left out when a backup excludes logs.</summary>
    public string[]? LogTables { get; set; } = ["EntityAuditLogs", "ActivityLogs", "SystemLogs"];

    public int DefaultRetentionCount { get; set; } = 7;

    /// <summary>A <see cref="System.IO.Compression.CompressionLevel"/> name.</summary>
    public string Compression { get; set; } = "Optimal";

    public int Pbkdf2Iterations { get; set; } = 600_000;

    public int EncryptionChunkSize { get; set; } = 1024 * 1024;

    public int BufferSize { get; set; } = 128 * 1024;

    /// <summary>Archive size at which a new volume starts; 0 never splits.</summary>
    public long MaxArchiveBytes { get; set; }

    /// <summary>Free space that must remain after a run; 0 skips the check.</summary>
    public long MinimumFreeDiskBytes { get; set; }

    public string ResolveRoot(string contentRoot)
        => Path.GetFullPath(string.IsNullOrWhiteSpace(RootPath) ? "App_Data/backups" : RootPath, contentRoot);

    public string ResolveWork(string contentRoot)
        => string.IsNullOrWhiteSpace(WorkPath)
            ? Path.Combine(ResolveRoot(contentRoot), "_work")
            : Path.GetFullPath(WorkPath, contentRoot);
}
