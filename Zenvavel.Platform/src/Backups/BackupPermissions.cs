namespace Zenvavel.Platform.Features.Backups;

/// <summary>Permission keys contributed by the backups feature folder.</summary>
public static class BackupPermissions
{
    /// <summary>Category for backup administration.</summary>
    public const string Category = "System";

    /// <summary>Backup history viewing.</summary>
    public const string View = "admin.backups.view";

    /// <summary>Backup archive creation.</summary>
    public const string Create = "admin.backups.create";

    /// <summary>Backup archive download.</summary>
    public const string Download = "admin.backups.download";

    /// <summary>Backup archive deletion.</summary>
    public const string Delete = "admin.backups.delete";

    /// <summary>Archive restore.</summary>
    public const string Restore = "admin.backups.restore";
}
