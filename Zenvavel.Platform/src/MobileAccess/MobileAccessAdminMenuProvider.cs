/*
 * Adds one entry to the admin menu. It is a settings group ordered at 800, with a single child
 * page at /admin/settings/mobile that requires the admin.mobile.manage permission.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.MobileAccess;

internal sealed class MobileAccessAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        // The parent has no Url or permission of its own and only groups its children. Its Order
        // of 800 places the group, and the child's Order of 31 ranks it among its siblings.
        yield return new AdminMenuItem
        {
            Id = "settings",
            DisplayName = "تنظیمات",
            Icon = "bi-gear",
            Order = 800,
            Children =
            [
                new AdminMenuItem
                {
                    Id = "settings.mobile",
                    DisplayName = "اتصال اپ موبایل",
                    Icon = "bi-phone",
                    Url = "/admin/settings/mobile",
                    Order = 31,
                    RequiredPermission = "admin.mobile.manage"
                }
            ]
        };
    }
}
