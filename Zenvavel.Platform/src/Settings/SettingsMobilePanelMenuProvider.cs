/*
 * Adds one "mobile.settings" node to the mobile panel menu. Its children are built from the
 * registered settings sections that carry mobile metadata. Each child links to that section's
 * mobile page, is gated by the section's read permission, and carries an edit action gated by the
 * write permission.
 */
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Settings;

/// <summary>
/// گره «تنظیمات» را در منوی پنل موبایل می‌افزاید و زیرمنوی آن را
/// از بخش‌های تنظیماتی که دسترسی موبایلی دارند می‌سازد (با شناسهٔ
/// <c>mobile.settings</c>).
/// </summary>
internal sealed class SettingsMobilePanelMenuProvider(IApiSettingsSectionRegistry sections) : IPanelMenuProvider
{
    public IEnumerable<PanelMenuItem> GetMenuItems()
    {
        var parent = new PanelMenuItem
        {
            Id = "mobile.settings",
            PanelId = "mobile",
            DisplayName = "تنظیمات",
            Icon = "ri-settings-3-line",
            Order = 40,
        };

        // Sections without Mobile are skipped. Children are ordered by MenuOrder, with ties broken
        // by ordinal key so the order is stable. A missing menu title falls back to the section
        // title, and a missing icon falls back to the parent's icon.
        parent.Children = [.. sections.All
            .Where(descriptor => descriptor.Mobile is not null)
            .OrderBy(descriptor => descriptor.Mobile!.MenuOrder)
            .ThenBy(descriptor => descriptor.Key, StringComparer.Ordinal)
            .Select(descriptor => new PanelMenuItem
            {
                Id = $"mobile.settings.{descriptor.Key}",
                DisplayName = descriptor.Mobile!.MenuTitle ?? descriptor.Title,
                Icon = descriptor.Mobile.Icon ?? "ri-settings-3-line",
                Url = $"/mobile/settings/{descriptor.Key}",
                Order = descriptor.Mobile.MenuOrder,
                RequiredPermission = descriptor.Mobile.ReadPermission,
                Actions =
                [
                    new PanelMenuAction("edit", "تغییر این تنظیمات", descriptor.Mobile.WritePermission),
                ],
            })];

        // The parent is returned even when no section qualifies, leaving it with no children.
        return [parent];
    }
}
