/*
 * Adds one top-level admin menu node with id "tools" (order 750) that holds a single "sms" group,
 * whose eight leaf entries each link to an /admin/sms page and name their own required permission.
 * GetMenuItems is an iterator, so the whole tree is built again each time the result is
 * enumerated. Each RequiredPermission string here is one of the six keys declared by
 * SmsPermissionProvider, so renaming a key there needs the same change here.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Sms;

internal sealed class SmsAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        // The outer node sets no Url and no RequiredPermission; only the "sms" group and its
        // leaves carry permissions.
        yield return new AdminMenuItem
        {
            Id = "tools",
            DisplayName = "پیکربندی",
            Icon = "bi-sliders",
            Order = 750,
            Children = new[]
            {
                new AdminMenuItem
                {
                    // The group requires "sms.view", the same key as the dashboard, campaigns and
                    // history leaves. The send, providers, templates, blocked and settings leaves
                    // each require a narrower key. Order values are spaced (10, 15, 18, 20, 30,
                    // 40, 60, 90), so a new entry can take an unused value between two existing
                    // ones.
                    Id = "sms",
                    DisplayName = "پیامک",
                    Icon = "bi-chat-dots",
                    Order = 80,
                    RequiredPermission = "sms.view",
                    Children = new[]
                    {
                        new AdminMenuItem { Id = "sms.dashboard", DisplayName = "نمای کلی", Icon = "bi-speedometer2",
                            Url = "/admin/sms", Order = 10, RequiredPermission = "sms.view" },
                        new AdminMenuItem { Id = "sms.send", DisplayName = "ارسال پیامک", Icon = "bi-send",
                            Url = "/admin/sms/send", Order = 15, RequiredPermission = "sms.send" },
                        new AdminMenuItem { Id = "sms.campaigns", DisplayName = "کمپین‌ها", Icon = "bi-megaphone",
                            Url = "/admin/sms/campaigns", Order = 18, RequiredPermission = "sms.view" },
                        new AdminMenuItem { Id = "sms.history", DisplayName = "تاریخچه", Icon = "bi-clock-history",
                            Url = "/admin/sms/history", Order = 20, RequiredPermission = "sms.view" },
                        new AdminMenuItem { Id = "sms.providers", DisplayName = "درگاه‌ها", Icon = "bi-hdd-network",
                            Url = "/admin/sms/providers", Order = 30, RequiredPermission = "sms.providers.manage" },
                        new AdminMenuItem { Id = "sms.templates", DisplayName = "قالب‌ها", Icon = "bi-file-earmark-text",
                            Url = "/admin/sms/templates", Order = 40, RequiredPermission = "sms.templates.manage" },
                        new AdminMenuItem { Id = "sms.blocked", DisplayName = "عدم دریافت", Icon = "bi-shield-slash",
                            Url = "/admin/sms/blocked", Order = 60, RequiredPermission = "sms.blocklist.manage" },
                        new AdminMenuItem { Id = "sms.settings", DisplayName = "تنظیمات پیامک", Icon = "bi-sliders",
                            Url = "/admin/sms/settings", Order = 90, RequiredPermission = "sms.settings.manage" }
                    }
                }
            }
        };
    }
}
