/*
 * Registers SystemLogSettings as the settings section keyed logs. It gives the section's title,
 * its ordering, and the permissions for reading and writing it from the web admin and from the
 * mobile app.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Logging;
using Zenvavel.Framework.Web.Api;

namespace Zenvavel.Platform.Features.Audit.Api;

/// <summary>
/// بخش «سیاست ثبت لاگ» در بازار تنظیمات موبایل.
/// </summary>
internal sealed class SystemLogSettingsApiSection : SettingsApiSection<SystemLogSettings>
{
    /// <summary>
    /// The descriptor is built once per instance. Its mobile read permission is the same
    /// admin.mobile.logs.view that the logs report endpoint requires.
    /// </summary>
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "logs",
        Title = "سیاست ثبت لاگ",
        Description = "چه سطحی از رویدادها ذخیره شود، چند روز نگه داشته شود، و کدام دسته‌ها کم‌اهمیت‌اند.",
        ReadPermission = "admin.logs.view",
        WritePermission = "admin.logs.manage",
        Order = 60,
        Mobile = new MobileSettingsAccess
        {
            ReadPermission = "admin.mobile.logs.view",
            WritePermission = "admin.mobile.logs.manage",
            ReadPermissionTitle = "دیدن لاگ سیستم در اپ موبایل",
            WritePermissionTitle = "پاک‌سازی و تنظیم سیاست لاگ از اپ موبایل",
            Icon = "ri-terminal-box-line",
            MenuTitle = "سیاست ثبت لاگ",
            MenuOrder = 80,
        },
    };
}
