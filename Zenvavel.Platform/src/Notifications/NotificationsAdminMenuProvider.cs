/*
 * Adds one top-level settings entry to the admin menu, with a single email-settings child whose
 * access depends on the notifications manage permission.
 */
namespace Zenvavel.Platform.Features.Notifications;

using System.Collections.Generic;
using Zenvavel.Framework.Core.Admin;

/// <summary>Notifications' administration menu entries.</summary>
internal sealed class NotificationsAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            Id = "settings",
            DisplayName = "تنظیمات",
            Order = 800,
            Children =
            [
                new AdminMenuItem
                {
                    // The child points at the email settings page and reuses the permission
                    // provider's Manage constant, so both always refer to the same key.
                    Id = "settings.email",
                    DisplayName = "تنظیمات ایمیل",
                    Icon = "bi-envelope",
                    Url = "/admin/settings/email",
                    Order = 20,
                    RequiredPermission = NotificationsPermissionProvider.Manage,
                }
            ]
        }
    ];
}
