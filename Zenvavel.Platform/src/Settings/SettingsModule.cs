/*
 * Wires the settings feature into the application: one provider declares two settings permissions,
 * another builds the settings branch of the admin menu, and the registrar adds these and the other
 * settings providers to the service collection. Permission, menu and API-section providers are
 * added as singletons. The settings service and the site-metadata, branding, canonical-host,
 * error-page and layout policy providers are added as scoped services. The menu items point at
 * their permission by the same string id the permission provider declares, so the two must stay in
 * step when either changes.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Composition;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Errors;
using Zenvavel.Framework.Core.Hosting;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Features.Settings.Api;
using Zenvavel.Platform.Features.Settings.Services;

namespace Zenvavel.Platform.Features.Settings;

internal sealed class SettingsPermissionProvider : IPermissionProvider
{
    /// <summary>
    /// Both ids are dotted strings grouped under "Settings". The first is the permission every
    /// linked menu item below requires.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new("admin.settings.manage", "Manage platform settings", "Settings"),
        new("admin.mobile.settings.manage", "تنظیمات سایت در اپ موبایل", "Settings")
    ];
}

internal sealed class SettingsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Adding two implementations under IPermissionProvider keeps both. Resolving
        // IEnumerable<IPermissionProvider> yields each of them, while resolving a single
        // IPermissionProvider yields only the last one added.
        zenvavel.Services.AddSingleton<IPermissionProvider, SettingsPermissionProvider>();
        zenvavel.Services.AddSingleton<IPermissionProvider, SettingsSectionPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, SettingsAdminMenuProvider>();
        zenvavel.Services.AddPanelMenu<SettingsMobilePanelMenuProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider, SettingsApiSectionProvider>();

        // Without a "zenvavel" connection string, the settings service and the policy providers
        // below are never registered. Only the permissions and menus above remain, so anything
        // that resolves these services needs a database to be configured.
        if (!string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            zenvavel.Services.AddScoped<ISettingsService, SettingsService>();
            zenvavel.Services.AddScoped<ISiteMetadataProvider, SiteMetadataProvider>();
            zenvavel.Services.AddScoped<IAdminBrandingProvider, AdminBrandingProvider>();
            zenvavel.Services.AddScoped<ICanonicalHostPolicyProvider, CanonicalHostPolicyProvider>();
            zenvavel.Services.AddScoped<IErrorPagePolicyProvider, ErrorPagePolicyProvider>();
            // The concrete type is registered once, and both interfaces forward to it through
            // factories, so within one scope ISiteLayoutPolicyProvider and
            // ISiteContentPagePolicyProvider resolve to the same object. Two separate
            // AddScoped<interface, type> calls would instead create two independent instances per
            // scope.
            zenvavel.Services.AddScoped<SiteLayoutPolicyProvider>();
            zenvavel.Services.AddScoped<ISiteLayoutPolicyProvider>(provider => provider.GetRequiredService<SiteLayoutPolicyProvider>());
            zenvavel.Services.AddScoped<ISiteContentPagePolicyProvider>(provider => provider.GetRequiredService<SiteLayoutPolicyProvider>());
        }
    }
}

internal sealed class SettingsAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        return
        [
            new AdminMenuItem
            {
                // The parent nodes, this one and "settings.admin-panel", have no Url and no
                // RequiredPermission. Only the leaves link to pages, and each leaf requires
                // admin.settings.manage.
                Id = "settings",
                DisplayName = "تنظیمات",
                Icon = "bi-gear",
                Order = 800,
                Children =
                [
                    new AdminMenuItem
                    {
                        // Sibling Order values are: site 10, layout 15, storage 18, errors 18,
                        // revisions 20, and the admin-panel group 25. Their position in this list
                        // does not follow those numbers. Storage and errors share 18, so which of
                        // the two comes first is left to whatever consumes the menu.
                        Id = "settings.site",
                        DisplayName = "تنظیمات سایت",
                        Icon = "bi-globe",
                        Url = "/admin/settings/site",
                        Order = 10,
                        RequiredPermission = "admin.settings.manage"
                    },
                    new AdminMenuItem
                    {
                        Id = "settings.storage",
                        DisplayName = "فضای ذخیره\u200Cسازی",
                        Icon = "bi-hdd-network",
                        Url = "/admin/settings/storage",
                        Order = 18,
                        RequiredPermission = "admin.settings.manage"
                    },
                    new AdminMenuItem
                    {
                        Id = "settings.layout",
                        DisplayName = "قالب و لایه\u200Cبندی",
                        Icon = "bi-layout-text-window-reverse",
                        Url = "/admin/settings/layout",
                        Order = 15,
                        RequiredPermission = "admin.settings.manage"
                    },
                    new AdminMenuItem
                    {
                        Id = "settings.admin-panel",
                        DisplayName = "پنل ادمین",
                        Icon = "bi-window-sidebar",
                        Order = 25,
                        Children =
                        [
                            new AdminMenuItem
                            {
                                // This is the only item nested two levels deep, and it repeats its
                                // parent group's icon.
                                Id = "settings.panel-ui",
                                DisplayName = "ظاهر پنل و ورود",
                                Icon = "bi-window-sidebar",
                                Url = "/admin/settings/panel-ui",
                                Order = 10,
                                RequiredPermission = "admin.settings.manage"
                            }
                        ]
                    },
                    new AdminMenuItem
                    {
                        Id = "settings.errors",
                        DisplayName = "صفحات خطا",
                        Icon = "bi-exclamation-octagon",
                        Url = "/admin/settings/errors",
                        Order = 18,
                        RequiredPermission = "admin.settings.manage"
                    },
                    new AdminMenuItem
                    {
                        Id = "settings.revisions",
                        DisplayName = "مدیریت نسخه\u200Cها",
                        Icon = "bi-clock-history",
                        Url = "/admin/settings/revisions",
                        Order = 20,
                        RequiredPermission = "admin.settings.manage"
                    }
                ]
            }
        ];
    }
}
