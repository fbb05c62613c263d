using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Backups;

/// <summary>Declares the <c>admin.backups.*</c> permissions the backup pages require.</summary>
internal sealed class BackupPermissionProvider : IPermissionProvider
{
    /// <summary>
    /// Five permissions in one category. Every backups menu entry requires only View; the others
    /// are not checked at menu level.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new PermissionDefinition(BackupPermissions.View, "View backup history", BackupPermissions.Category),
        new PermissionDefinition(BackupPermissions.Create, "Create backups, schedules and destinations", BackupPermissions.Category),
        new PermissionDefinition(BackupPermissions.Download, "Download backup archives", BackupPermissions.Category),
        new PermissionDefinition(BackupPermissions.Delete, "Delete backup archives", BackupPermissions.Category),
        new PermissionDefinition(BackupPermissions.Restore, "Restore from a backup archive", BackupPermissions.Category),
    ];
}
