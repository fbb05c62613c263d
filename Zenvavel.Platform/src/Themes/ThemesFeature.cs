/*
 * Declares the theme feature's pieces for the host: a registrar adds three stateless singleton
 * providers. One declares the two theme permissions, one adds an admin menu group with a themes
 * entry, and one supplies nav menu locations. The menu entry is gated by a permission id that the
 * permission provider declares.
 */
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Theming;
using Zenvavel.Platform.Features.Themes.Services;

namespace Zenvavel.Platform.Features.Themes;

internal sealed class ThemePermissionProvider : IPermissionProvider
{
    /// <summary>
    /// Each permission is an id, a label and the group name "Themes"; the ids are plain strings
    /// that other code has to match exactly.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new("admin.themes.manage", "Manage and activate themes", "Themes"),
        new("admin.themes.install", "Install and update folder themes (high-trust)", "Themes"),
    ];
}

internal sealed class ThemesRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // The providers are singletons and keep no state.
        zenvavel.Services.AddSingleton<IPermissionProvider, ThemePermissionProvider>();
        // The themes menu entry below requires "admin.themes.manage", so renaming that permission
        // id means renaming it in both providers.
        zenvavel.Services.AddSingleton<IAdminMenuProvider, ThemesAdminMenuProvider>();
        zenvavel.Services.AddSingleton<INavMenuLocationProvider, DefaultThemeMenuLocations>();
    }
}

internal sealed class ThemesAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new()
        {
            // A group node that carries only the themes link as a child; it has no Url of its own.
            Id = "system-config",
            DisplayName = "پیکربندی",
            Icon = "bi-sliders",
            Order = 750,
            // No RequiredPermission here: the parent only groups children.
            Children =
            [
                new() { Id = "themes", DisplayName = "قالب‌ها", Icon = "bi-brush",
                    Url = "/admin/themes", Order = 20, RequiredPermission = "admin.themes.manage" },
            ],
        },
    ];
}
