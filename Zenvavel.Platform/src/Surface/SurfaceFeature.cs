using Microsoft.Extensions.Configuration;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Surface.Api;
using Zenvavel.Platform.Features.Surface.Services;

namespace Zenvavel.Platform.Features.Surface;

/// <summary>«سطح سرویس‌دهی» سایت (FR-SRF): کنترل اینکه سایت-والد رندر SSR تمام‌صفحه بدهد
/// یا فقط سرویس ارائه کند. فقط «سطح سرویس‌دهی» را اعلام می‌کند؛ «سرویس API»، «تفکیک پنل
/// مدیریت» و «لایسنس» سایر featureهای خودشان را دارند و طبق AD-12 جدا می‌مانند.</summary>
internal sealed class SurfacePermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        yield return new PermissionDefinition(
            "admin.surface.manage",
            "مدیریت سطح سرویس‌دهی سایت",
            Category: "API و سرویس‌ها");
    }
}

internal sealed class SurfaceAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        yield return new AdminMenuItem
        {
            Id = "settings",
            DisplayName = "تنظیمات",
            Icon = "bi-gear",
            Order = 800,
            Children =
            [
                new AdminMenuItem
                {
                    // The menu entry carries the same permission the settings controller requires,
                    // so users without it never see a link they cannot open.
                    Id = "settings.surface",
                    DisplayName = "سطح سرویس‌دهی",
                    Icon = "bi-diagram-3",
                    Url = "/admin/settings/surface",
                    Order = 28,
                    RequiredPermission = "admin.surface.manage",
                },
            ],
        };
    }
}

/// <summary>تنظیمات سطح سرویس‌دهی که از طریق واقعیِ <see cref="ISettingsService"/> در دیتابیس
/// ثبت می‌شود (همان سازوکاری که بقیهٔ تنظیمات پلتفرم استفاده می‌کنند).</summary>
public sealed class SurfaceSettings : ISettings
{
    /// <summary>
    /// Key under which the settings service stores this record; it is also the target named in the
    /// audit entry on save.
    /// </summary>
    public static string SettingsKey => "platform.surface";

    [global::System.ComponentModel.DataAnnotations.Display(Name = "سطح سرویس‌دهی")]
    public SiteSurfaceMode Mode { get; set; }

    [global::System.ComponentModel.DataAnnotations.Display(Name = "هدایت ریشهٔ سایت به پنل مدیریت")]
    public bool RedirectRootToPanel { get; set; } = true;

    /// <summary>
    /// A stored mode that is not a defined enum value becomes Both, so a bad or out-of-range
    /// setting never turns off either surface.
    /// </summary>
    public SiteSurfacePolicy ToPolicy() => new()
    {
        Mode = Enum.IsDefined(Mode) ? Mode : SiteSurfaceMode.Both,
        RedirectRootToPanel = RedirectRootToPanel,
    };
}

internal sealed class SurfaceRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Permission, menu and API-section providers are registered whether or not a database is
        // configured.
        zenvavel.Services.AddSingleton<IPermissionProvider, SurfacePermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, SurfaceAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider, SurfaceApiSectionProvider>();

        // The runtime policy needs the platform's settings store (DbContext).
        if (!string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            zenvavel.Services.AddScoped<ISiteSurfacePolicyProvider, SiteSurfacePolicyProvider>();
        }
    }
}
