/*
 * Declares the mobile panel's menu. It has a dashboard at /mobile, a site-status page, an app
 * group with two child pages, and a top-bar entry whose three items are actions rather than pages.
 * Every leaf page and every action names the permission it needs. The Order values 0, 20, 900 and
 * 1000 leave gaps between the top-level items.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.MobileAccess;

internal sealed class MobilePanelMenuProvider : IPanelMenuProvider
{
    public IEnumerable<PanelMenuItem> GetMenuItems()
    {
        // The dashboard needs admin.mobile.connect. This matches the AccessPermission that
        // MobilePanelProvider sets for the whole panel.
        yield return new PanelMenuItem
        {
            Id = "mobile.home",
            PanelId = "mobile",
            DisplayName = "داشبورد",
            Icon = "ri-dashboard-3-line",
            Url = "/mobile",
            Order = 0,
            RequiredPermission = "admin.mobile.connect"
        };
        yield return new PanelMenuItem
        {
            Id = "mobile.status",
            PanelId = "mobile",
            DisplayName = "وضعیت سایت",
            Icon = "ri-pulse-line",
            Url = "/mobile/status",
            Order = 20,
            RequiredPermission = "admin.mobile.status.view"
        };
        // The group has no Url and no permission, so it only nests its children. Each child
        // carries its own Url and its own permission.
        yield return new PanelMenuItem
        {
            Id = "mobile.app",
            PanelId = "mobile",
            DisplayName = "برنامه",
            Icon = "ri-smartphone-line",
            Order = 900,
            Children =
            [
                new PanelMenuItem
                {
                    Id = "mobile.app.sites",
                    DisplayName = "سایت‌های من",
                    Icon = "ri-global-line",
                    Url = "/mobile/app/sites",
                    Order = 10,
                    RequiredPermission = "admin.mobile.sites.view"
                },
                new PanelMenuItem
                {
                    Id = "mobile.app.preferences",
                    DisplayName = "تنظیمات برنامه",
                    Icon = "ri-smartphone-line",
                    Url = "/mobile/app/settings",
                    Order = 20,
                    RequiredPermission = "admin.mobile.preferences.view"
                }
            ]
        };
        // This entry has no Url and no item-level permission. Instead, each PanelMenuAction pairs
        // an action key, a title and its own permission. For example, devices needs
        // admin.mobile.manage, while status uses the same admin.mobile.status.view as the status
        // page above.
        yield return new PanelMenuItem
        {
            Id = "mobile.chrome",
            PanelId = "mobile",
            DisplayName = "نوار بالای اپ",
            Order = 1000,
            Actions = new[]
            {
                new PanelMenuAction("notifications", "اعلان‌ها", "admin.mobile.notifications.view"),
                new PanelMenuAction("devices", "دستگاه‌های متصل", "admin.mobile.manage"),
                new PanelMenuAction("status", "وضعیت سایت", "admin.mobile.status.view")
            }
        };
    }
}
