/*
 * Supplies the admin sidebar with two groups: an audit group holding the activity, entity-change
 * and system-log pages, and a settings group holding the log settings page. Each leaf carries a
 * URL and a permission code from the set AuditPermissionProvider declares. The two group entries
 * carry neither a URL nor a permission, only children. Order values rank entries against each
 * other: 850 for audit, 800 for settings, and 10, 20, 30 among children.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Audit;

// Admin menu contribution for the audit view.
internal sealed class AuditAdminMenuProvider : IAdminMenuProvider
{
    /// <summary>
    /// Builds a fresh array on every call; nothing is cached or shared between calls.
    /// </summary>
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        return new[]
        {
            new AdminMenuItem
            {
                Id = "audit",
                DisplayName = "گزارش‌ها",
                Icon = "bi-journal-text",
                Order = 850,
                Children =
                [
                    new AdminMenuItem
                    {
                        // The activity and entity pages share admin.audit.view, while the system
                        // log child needs the separate admin.logs.view, so the two can be granted
                        // independently.
                        Id = "audit.activity",
                        DisplayName = "فعالیت‌ها",
                        Icon = "bi-activity",
                        Url = "/admin/audit/activity",
                        Order = 10,
                        RequiredPermission = "admin.audit.view",
                    },
                    new AdminMenuItem
                    {
                        Id = "audit.entities",
                        DisplayName = "تغییرات موجودیت‌ها",
                        Icon = "bi-clock-history",
                        Url = "/admin/audit/entities",
                        Order = 20,
                        RequiredPermission = "admin.audit.view",
                    },
                    new AdminMenuItem
                    {
                        Id = "audit.system",
                        DisplayName = "لاگ سیستم",
                        Icon = "bi-terminal",
                        Url = "/admin/audit/system",
                        Order = 30,
                        RequiredPermission = "admin.logs.view",
                    }
                ]
            },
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
                        // The only settings child here requires admin.logs.manage, the same code
                        // whose description covers purging logs, not just viewing them.
                        Id = "settings.logs",
                        DisplayName = "تنظیمت لاگ",
                        Icon = "bi-terminal",
                        Url = "/admin/settings/logs",
                        Order = 30,
                        RequiredPermission = "admin.logs.manage",
                    },
                ]
            }
        };
    }
}
