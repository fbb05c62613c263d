/*
 * Registers the menus feature. The permission and the admin menu entry that depends on it are
 * always registered as singletons. The menu admin and render services are added only when a
 * "zenvavel" connection string is configured. MenuRenderService is registered once per scope and
 * exposed through two interfaces that resolve that same instance, so widget and nav rendering
 * share one object within a scope.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Menus.Services;

namespace Zenvavel.Platform.Features.Menus;

internal sealed class MenusPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions() =>
        new[] { new PermissionDefinition("admin.menus.manage", "Manage navigation menus", "Menus") };
}

internal sealed class MenusAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
        new[]
        {
            new AdminMenuItem
            {
                // Parent group for the menus entry below; the child carries its own Order, URL and
                // permission.
                Id = "system-config",
                DisplayName = "پیکربندی",
                Icon = "bi-sliders",
                Order = 750,
                Children = new[]
                {
                    new AdminMenuItem
                    {
                        Id = "menus",
                        DisplayName = "منوها",
                        Icon = "ri-menu-2-line",
                        Url = "/admin/menus",
                        Order = 30,
                        RequiredPermission = "admin.menus.manage"
                    }
                }
            }
        };
}

internal sealed class MenusRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        zenvavel.Services.AddSingleton<IPermissionProvider, MenusPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, MenusAdminMenuProvider>();

        var connectionString = zenvavel.Configuration.GetConnectionString("zenvavel");
        // With no connection string, MenuAdminService and MenuRenderService are not registered,
        // while the permission and admin menu entry above still are.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        zenvavel.Services.AddScoped<MenuAdminService>();
        zenvavel.Services.AddScoped<MenuRenderService>();
        // Resolving the concrete scoped registration makes both interfaces return the one
        // MenuRenderService per scope, rather than a separate instance for each interface.
        zenvavel.Services.AddScoped<IWidgetMenuProvider>(provider => provider.GetRequiredService<MenuRenderService>());
        zenvavel.Services.AddScoped<INavMenuRenderer>(provider => provider.GetRequiredService<MenuRenderService>());
    }
}
