/*
 * Declares navigation and a permission for developer token management. The menu provider yields a
 * Settings parent with one child page link, and the permission provider declares the single
 * permission that child requires.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Developer;

/// <summary>Contributes the optional token-management entry under Settings.</summary>
internal sealed class DeveloperAdminMenuProvider : IAdminMenuProvider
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
                    // RequiredPermission must equal the key declared in
                    // DeveloperPermissionProvider below. Changing only one side leaves the menu
                    // item tied to an undeclared permission.
                    Id = "settings.developer",
                    DisplayName = "توسعه‌دهندگان",
                    Icon = "bi-code-square",
                    Url = "/admin/settings/developer",
                    Order = 40,
                    RequiredPermission = "admin.developer.manage",
                },
            ],
        },
    ];
}

internal sealed class DeveloperPermissionProvider : Framework.Core.Security.IPermissionProvider
{
    public IEnumerable<Framework.Core.Security.PermissionDefinition> GetPermissions() =>
    [
        new Framework.Core.Security.PermissionDefinition(
            "admin.developer.manage", "مدیریت توکن و کلید توسعه‌دهنده", "توسعه‌دهندگان"),
    ];
}
