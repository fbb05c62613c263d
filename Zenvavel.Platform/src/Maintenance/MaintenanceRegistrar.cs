using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Maintenance.Api;
using Zenvavel.Platform.Features.Maintenance.Services;

namespace Zenvavel.Platform.Features.Maintenance;

internal sealed class MaintenanceRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // The result contract is infrastructure (Framework.Core.Maintenance); this feature supplies the
        // decision. Without a connection string no policy provider is registered.
        zenvavel.Services.AddSingleton<IPermissionProvider, MaintenancePermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, MaintenanceAdminMenuProvider>();
        zenvavel.Services.AddPanelMenu<MaintenanceMobilePanelMenuProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider, MaintenanceApiSectionProvider>();

        // The connection name "zenvavel" is the one that must be set. Without it, nothing can
        // resolve IMaintenancePolicyProvider or MaintenanceSwitchService.
        if (!string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            // Scoped because it reads settings through the per-request settings service.
            zenvavel.Services.AddScoped<IMaintenancePolicyProvider, MaintenancePolicyProvider>();
            zenvavel.Services.AddScoped<MaintenanceSwitchService>();
        }
    }
}
