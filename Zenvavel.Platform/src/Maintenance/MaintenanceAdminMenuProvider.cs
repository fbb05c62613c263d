/*
 * Contributes a settings parent entry with no Url, so it only groups children, and one child
 * linking to the maintenance page. Order 800 places the parent and 19 places the child among their
 * siblings.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Maintenance;

/// <summary>The admin-sidebar entry for the maintenance switch.</summary>
internal sealed class MaintenanceAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            Id = "settings",
            DisplayName = "تنظیمات",
            Icon = "bi-gear",
            Order = 800,
            Children =
            [
                new AdminMenuItem
                {
                    // The child's permission string is the manage permission declared by
                    // MaintenancePermissionProvider.
                    Id = "settings.maintenance",
                    DisplayName = "حالت تعمیرات",
                    Icon = "bi-cone-striped",
                    Url = "/admin/settings/maintenance",
                    Order = 19,
                    RequiredPermission = "admin.maintenance.manage"
                }
            ]
        }
    ];
}
