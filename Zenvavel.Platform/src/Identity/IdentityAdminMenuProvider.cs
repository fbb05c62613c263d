/*
 * Supplies the identity feature's admin-panel navigation as two top-level nodes. The first is a
 * settings tree whose nested admin-panel group links to the sign-in, registration, OTP and TOTP
 * settings pages. The second is an access-control group linking to the users, roles, panel-access
 * and permissions pages. Each node carries an Id, a bootstrap-icons class and an Order value. Each
 * leaf also has a Url and the name of the permission it requires.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Identity;

internal sealed class IdentityAdminMenuProvider : IAdminMenuProvider
{
    /// <summary>
    /// Written as an iterator, so the items are rebuilt on every enumeration and nothing is kept
    /// between calls.
    /// </summary>
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        // Neither this root nor its admin-panel group sets a Url or a permission. Only the four
        // leaves are gated, and all of them use the same identity.authentication.manage
        // permission.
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
                    Id = "settings.admin-panel",
                    DisplayName = "پنل ادمین",
                    Icon = "bi-window-sidebar",
                    Order = 15,
                    Children =
                    [
                        new AdminMenuItem { Id = "settings.authentication", DisplayName = "ورود و ثبت‌نام", Icon = "bi-box-arrow-in-right", Url = "/admin/settings/authentication", Order = 20, RequiredPermission = "identity.authentication.manage" },
                        new AdminMenuItem { Id = "settings.registration", DisplayName = "تأیید ثبت‌نام", Icon = "bi-person-check", Url = "/admin/settings/registration", Order = 30, RequiredPermission = "identity.authentication.manage" },
                        new AdminMenuItem { Id = "settings.otp", DisplayName = "ورود با پیامک (OTP)", Icon = "bi-chat-dots", Url = "/admin/settings/otp", Order = 40, RequiredPermission = "identity.authentication.manage" },
                        new AdminMenuItem { Id = "settings.two-factor", DisplayName = "برنامه احراز هویت (TOTP)", Icon = "bi-shield-check", Url = "/admin/settings/two-factor", Order = 50, RequiredPermission = "identity.authentication.manage" },
                    ],
                },
            ],
        };

        // The group itself requires identity.users.view. Its roles, panel-access and permissions
        // leaves each name a different permission, and only the users leaf repeats the group's
        // own.
        yield return new AdminMenuItem
        {
            Id = "identity",
            DisplayName = "دسترسی‌ها",
            Icon = "bi-people",
            Order = 5,
            RequiredPermission = "identity.users.view",
            Children =
            [
                new AdminMenuItem { Id = "identity.users", DisplayName = "کاربران", Icon = "bi-person", Url = "/admin/users", Order = 10, RequiredPermission = "identity.users.view" },
                new AdminMenuItem { Id = "identity.roles", DisplayName = "نقش‌ها", Icon = "bi-person-badge", Url = "/admin/roles", Order = 20, RequiredPermission = "identity.roles.view" },
                new AdminMenuItem { Id = "identity.roles.panel_access", DisplayName = "دسترسی منو و دکمه‌ها", Icon = "bi-ui-checks", Url = "/admin/roles/panel-access", Order = 25, RequiredPermission = "identity.roles.manage" },
                new AdminMenuItem { Id = "identity.permissions", DisplayName = "مجوزها", Icon = "bi-shield-lock", Url = "/admin/permissions", Order = 30, RequiredPermission = "identity.permissions.view" },
            ],
        };
    }
}
