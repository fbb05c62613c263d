using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.SystemUpdate.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Platform.Features.SystemUpdate;

/// <summary>System-Update and configuration.</summary>
internal sealed class SystemUpdateRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        var services = zenvavel.Services;

        // Checks the version-control service for updates, downloads a copy, verifies it
        // and hands the upgrade to the updater — in the background, showing its state.
        services.AddSingleton<IPermissionProvider, SystemUpdatePermissionProvider>();
        // The SystemUpdateService stays scoped while the handlers are singletons, so each handler
        // opens its own scope to reach it.
        services.AddSingleton<IAdminMenuProvider, SystemUpdateAdminMenuProvider>();
        services.AddSingleton<UpdateRunState>();
        services.AddScoped<SystemUpdateService>();
        // UpdateRunState is a singleton, so progress and the in-progress flag outlive the request
        // and background job that change them.
        services.AddHostedService<UpdateHeartbeatService>();

        // The version-control service can ask the site to update now or to restart.
        services.AddSingleton<ISiteSignalHandler, RemoteUpdateSignalHandler>();
        // Both handlers are registered under the same interface and are told apart by their
        // Command strings, "update" and "restart".
        services.AddSingleton<ISiteSignalHandler, RestartSignalHandler>();
    }
}
