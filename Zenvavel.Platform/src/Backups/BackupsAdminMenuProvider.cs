using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Backups;

/// <summary>The backups entries, under the shared configuration group.</summary>
internal sealed class BackupsAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            // The backups entries are placed under this group id. The group's name, icon and order
            // are repeated here and must stay equal to the shared group's.
            Id = "system-config",
            DisplayName = "پیکربندی",
            Icon = "bi-sliders",
            Order = 750,
            Children =
            [
                new AdminMenuItem
                {
                    // Order 70 places backups within the group. The children keep the order 10,
                    // 20, 30: history, schedules, destinations.
                    Id = "backups",
                    DisplayName = "پشتیبان‌گیری",
                    Icon = "bi-archive",
                    Order = 70,
                    RequiredPermission = BackupPermissions.View,
                    Children =
                    [
                        new AdminMenuItem { Id = "backups.history", DisplayName = "پشتیبان‌ها", Icon = "bi-archive",
                            Url = "/admin/backups", Order = 10, RequiredPermission = BackupPermissions.View },
                        new AdminMenuItem { Id = "backups.schedules", DisplayName = "زمان‌بندی‌ها", Icon = "bi-calendar-week",
                            Url = "/admin/backups/schedules", Order = 20, RequiredPermission = BackupPermissions.View },
                        new AdminMenuItem { Id = "backups.destinations", DisplayName = "مقصدهای راه دور", Icon = "bi-hdd-network",
                            Url = "/admin/backups/destinations", Order = 30, RequiredPermission = BackupPermissions.View },
                    ],
                },
            ],
        },
    ];
}
