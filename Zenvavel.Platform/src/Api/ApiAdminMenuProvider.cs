/*
 * Adds a settings group to the admin menu (order 800) whose only child links to
 * /admin/settings/api and carries admin.api.manage, the permission that ApiPermissionProvider
 * declares.
 */
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Api;

internal sealed class ApiAdminMenuProvider : IAdminMenuProvider
{
    /// <summary>
    /// Each call builds new menu item objects, so changing one result does not affect the next.
    /// </summary>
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
                    Id = "settings.api",
                    DisplayName = "API و سرویس‌ها",
                    Icon = "bi-hdd-network",
                    Url = "/admin/settings/api",
                    Order = 30,
                    RequiredPermission = "admin.api.manage",
                },
            ],
        },
    ];
}
