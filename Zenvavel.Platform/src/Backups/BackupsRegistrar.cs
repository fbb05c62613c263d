using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Backups.Services;

namespace Zenvavel.Platform.Features.Backups;

/// <summary>
/// Registers the Backups module. Permissions and the admin menu are always registered; the backup services only when a
/// database connection string is configured.
/// </summary>
internal sealed class BackupsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        ArgumentNullException.ThrowIfNull(zenvavel);

        zenvavel.Services.AddSingleton<IPermissionProvider, BackupPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, BackupsAdminMenuProvider>();

        // Without a "zenvavel" connection string the module stops here, so permissions and the
        // menu exist but none of the services below are registered.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        // Run state and the history reconciler are singletons so they are shared across requests;
        // the engine and the query, restore, schedule and destination services are scoped per
        // request.
        zenvavel.Services.AddSingleton<BackupRunState>();
        zenvavel.Services.AddScoped<BackupEngine>();
        zenvavel.Services.AddScoped<BackupQueryService>();
        zenvavel.Services.AddScoped<BackupRestoreService>();
        zenvavel.Services.AddSingleton<BackupHistoryReconciler>();
        zenvavel.Services.AddScoped<BackupScheduleService>();
        zenvavel.Services.AddScoped<BackupDestinationService>();
        zenvavel.Services.AddScoped<BackupScheduleJob>();
        // Both hosted services start with the host, and only when the connection string is
        // present.
        zenvavel.Services.AddHostedService<BackupScheduleSynchronizer>();
        zenvavel.Services.AddHostedService<BackupHistoryReconcilerHostedService>();
    }
}
