using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.SystemUpdate;

/// <summary>
/// The admin menu entries owned by this feature.
/// </summary>
internal sealed class SystemUpdateAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            // "پیکربندی" (Configuration) is a top-level group: System Update lives beneath
            // it alongside the other configuration pages.
            Id = "system-config",
            DisplayName = "پیکربندی",
            Icon = "bi-sliders",
            Order = 750,
            Children =
            [
                new AdminMenuItem
                {
                    // The Url and RequiredPermission have to line up with the update page's route
                    // and with the permission defined in SystemUpdatePermissionProvider.
                    Id = "system-update",
                    DisplayName = "بروزرسانی",
                    Icon = "bi-cloud-arrow-down",
                    Url = "/admin/system/update",
                    Order = 90,
                    RequiredPermission = "admin.system.update"
                }
            ]
        }
    ];
}
