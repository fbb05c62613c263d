/*
 * Declares two Maintenance-group permissions: manage, which the admin menu child requires, and
 * bypass, for viewing the site during maintenance.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Maintenance;

internal sealed class MaintenancePermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new PermissionDefinition("admin.maintenance.manage", "Manage maintenance mode", "Maintenance"),
        new PermissionDefinition("admin.maintenance.bypass", "View the site while it is in maintenance",
            "Maintenance")
    ];
}
