/*
 * Exposes three settings types (site, error pages and revisions) as API settings sections by
 * pairing each with a descriptor, and hands them out through one provider. Each descriptor sets a
 * key, titles, web permissions and an Order, plus a Mobile block with its own view and manage
 * permissions, icon and menu position. The web side uses admin.settings.manage for both reading
 * and writing, while mobile access is split into separate view and manage permissions for each
 * section.
 */
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Infrastructure.Revisions;

namespace Zenvavel.Platform.Features.Settings.Api;

internal sealed class SiteSettingsApiSection : SettingsApiSection<SiteSettings>
{
    /// <summary>
    /// The descriptor is built once per section instance and exposed read-only. The three sections
    /// use Order 0, 1 and 2 and MenuOrder 10, 40 and 50, which are two independent numbering
    /// scales.
    /// </summary>
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key             = "site",
        Title           = "تنظیمات کلی سایت",
        Description     = "نام و شعار سایت، لوگو، کپی‌رایت، زبان پیش‌فرض، ایمیل مدیر و ترجیح www.",
        ReadPermission  = "admin.settings.manage",
        WritePermission = "admin.settings.manage",
        Order           = 0,
        Mobile          = new()
        {
            ReadPermission       = "admin.mobile.settings.site.view",
            WritePermission      = "admin.mobile.settings.site.manage",
            ReadPermissionTitle  = "دیدن تنظیمات کلی سایت در اپ",
            WritePermissionTitle = "تغییر تنظیمات کلی سایت از اپ",
            Icon                 = "ri-global-line",
            MenuTitle            = "تنظیمات سایت",
            MenuOrder            = 10,
        },
    };
}

/// <summary>
/// Has the same shape as the site section; only the keys, texts, permission names, icon and
/// ordering differ.
/// </summary>
internal sealed class ErrorSettingsApiSection : SettingsApiSection<ErrorSettings>
{
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key             = "errors",
        Title           = "صفحات خطا",
        Description     = "متن صفحه‌های خطا، لینک پشتیبانی، و اینکه جزئیات فنی خطا به چه کسی نشان داده شود.",
        ReadPermission  = "admin.settings.manage",
        WritePermission = "admin.settings.manage",
        Order           = 1,
        Mobile          = new()
        {
            ReadPermission       = "admin.mobile.settings.errors.view",
            WritePermission      = "admin.mobile.settings.errors.manage",
            ReadPermissionTitle  = "دیدن تنظیمات صفحات خطا در اپ",
            WritePermissionTitle = "تغییر تنظیمات صفحات خطا از اپ",
            Icon                 = "ri-error-warning-line",
            MenuTitle            = "صفحات خطا",
            MenuOrder            = 40,
        },
    };
}

/// <summary>
/// Exposes revision retention settings; RevisionSettings comes from the infrastructure revisions
/// namespace.
/// </summary>
internal sealed class RevisionSettingsApiSection : SettingsApiSection<RevisionSettings>
{
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key             = "revisions",
        Title           = "مدیریت نسخه‌ها",
        Description     = "چند نسخه از هر محتوا نگه داشته شود، تا چند روز، و آیا پاک‌سازی خودکار انجام شود.",
        ReadPermission  = "admin.settings.manage",
        WritePermission = "admin.settings.manage",
        Order           = 2,
        Mobile          = new()
        {
            ReadPermission       = "admin.mobile.settings.revisions.view",
            WritePermission      = "admin.mobile.settings.revisions.manage",
            ReadPermissionTitle  = "دیدن سیاست نگهداری نسخه‌ها در اپ",
            WritePermissionTitle = "تغییر سیاست نگهداری نسخه‌ها از اپ",
            Icon                 = "ri-history-line",
            MenuTitle            = "مدیریت نسخه‌ها",
            MenuOrder            = 50,
        },
    };
}

internal sealed class SettingsApiSectionProvider : IApiSettingsSectionProvider
{
    /// <summary>
    /// Returns new section instances on each call, so each caller gets its own objects, ordered
    /// site, errors, revisions.
    /// </summary>
    public IEnumerable<IApiSettingsSection> GetSections()
        => new IApiSettingsSection[]
        {
            new SiteSettingsApiSection(),
            new ErrorSettingsApiSection(),
            new RevisionSettingsApiSection(),
        };
}
