/*
 * Wires up the plugin feature at startup. Two plugin permissions, an admin menu entry for the
 * plugin page and an application restarter are registered in every case. The plugin management
 * service and three startup hosted services are added only when the "zenvavel" connection string
 * is set. The menu entry requires the manage permission, so users without it don't see the link.
 */
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Platform.Features.Plugins.Services;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zenvavel.Platform.Features.Plugins;

internal sealed class PluginPermissionProvider : IPermissionProvider
{
    /// <summary>
    /// The manage permission gates the menu link below, while install is a separate permission
    /// covering install, delete and restart.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new PermissionDefinition("admin.plugins.manage", "Manage plugins (enable/disable)", "Plugins"),
        new PermissionDefinition("admin.plugins.install", "Install, delete, and restart (high-trust)", "Plugins"),
    ];
}

internal sealed class PluginsAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            Id = "system-config",
            DisplayName = "پیکربندی",
            Icon = "bi-sliders",
            Order = 750,
            Children =
            [
                new AdminMenuItem
                {
                    Id = "plugins",
                    DisplayName = "افزونه‌ها",
                    Icon = "bi-puzzle",
                    Url = "/admin/plugins",
                    Order = 10,
                    RequiredPermission = "admin.plugins.manage",
                },
            ],
        },
    ];
}

/// <summary>
/// Registers the plugin feature: base permissions + admin menu + application restarter.
/// The management service and the deletion, reconcile and migration hosted services are
/// only registered when a connection string is configured.
/// </summary>
internal sealed class PluginsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        zenvavel.Services.AddSingleton<IPermissionProvider, PluginPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, PluginsAdminMenuProvider>();
        // TryAdd keeps any restarter registered earlier, so a host can supply its own
        // implementation.
        zenvavel.Services.TryAddSingleton<IApplicationRestarter, ApplicationRestarter>();

        var connectionString = zenvavel.Configuration.GetConnectionString("zenvavel");
        // Without a database, none of the services that read or write InstalledPlugins rows are
        // registered, but the permissions, menu and restarter above stay.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }
        zenvavel.Services.AddScoped<PluginManagementService>();
        zenvavel.Services.AddHostedService<PluginDeletionService>();
        zenvavel.Services.AddHostedService<PluginReconciler>();
        zenvavel.Services.AddHostedService<PluginMigrationRunner>();
    }
}
