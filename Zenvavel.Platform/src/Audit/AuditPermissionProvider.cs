/*
 * Declares the six permission codes the audit menus check, each with a description and the group
 * name Audit: three for the admin area (audit view, logs view, logs manage) and three mobile
 * counterparts.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Audit;

// Contributes the audit permissions to the central registry.
internal sealed class AuditPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        // These codes are the same strings the two menu providers reference; renaming one side
        // without the other breaks that link.
        return
        [
            new PermissionDefinition(
                "admin.audit.view",
                "View audit and activity logs",
                "Audit"),
            new PermissionDefinition(
                "admin.logs.view",
                "View system logs",
                "Audit"),
            new PermissionDefinition(
                "admin.logs.manage",
                "Manage system log policy and purge logs",
                "Audit"),
            new PermissionDefinition(
                "admin.mobile.reports.view",
                "دیدن گزارش فعالیت‌ها و تغییرات در اپ موبایل",
                "Audit"),
            new PermissionDefinition(
                "admin.mobile.logs.view",
                "دیدن لاگ سیستم در اپ موبایل",
                "Audit"),
            new PermissionDefinition(
                "admin.mobile.logs.manage",
                "پاک‌سازی لاگ سیستم از اپ موبایل",
                "Audit"),
        ];
    }
}
