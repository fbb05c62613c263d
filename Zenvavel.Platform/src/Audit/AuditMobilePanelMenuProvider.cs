/*
 * Declares the mobile panel's reports section: one group bound to the panel with id mobile,
 * holding the activity, entity-change and system-log pages under /mobile/reports. Each page
 * requires a mobile-specific permission from AuditPermissionProvider. The system-log page also
 * exposes a purge action gated by its own manage permission.
 */
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Audit;

// Mobile-panel sidebar entries for the audit module.
internal sealed class AuditMobilePanelMenuProvider : IPanelMenuProvider
{
    /// <summary>
    /// Returns a new collection on every call; only the top-level item sets PanelId, and the
    /// children leave it unset.
    /// </summary>
    public IEnumerable<PanelMenuItem> GetMenuItems()
    {
        return
        [
            new PanelMenuItem
            {
                Id = "mobile.reports",
                PanelId = "mobile",
                DisplayName = "گزارش‌ها",
                Icon = "ri-file-chart-line",
                Order = 30,
                Children =
                [
                    new PanelMenuItem
                    {
                        // Activity and entity pages share admin.mobile.reports.view. The system
                        // page needs admin.mobile.logs.view, and its purge action needs
                        // admin.mobile.logs.manage, so a user can be allowed to read logs without
                        // being allowed to purge them.
                        Id = "mobile.reports.activity",
                        DisplayName = "فعالیت‌ها",
                        Icon = "ri-history-line",
                        Url = "/mobile/reports/activity",
                        Order = 10,
                        RequiredPermission = "admin.mobile.reports.view",
                    },
                    new PanelMenuItem
                    {
                        Id = "mobile.reports.entities",
                        DisplayName = "تغییرات موجودیت‌ها",
                        Icon = "ri-git-commit-line",
                        Url = "/mobile/reports/entities",
                        Order = 20,
                        RequiredPermission = "admin.mobile.reports.view",
                    },
                    new PanelMenuItem
                    {
                        Id = "mobile.reports.system",
                        DisplayName = "لاگ سیستم",
                        Icon = "ri-terminal-box-line",
                        Url = "/mobile/reports/system",
                        Order = 30,
                        RequiredPermission = "admin.mobile.logs.view",
                        Actions = [new PanelMenuAction("purge", "پاک‌سازی لاگ", "admin.mobile.logs.manage")],
                    },
                ],
            },
        ];
    }
}
