/*
 * Registers the API feature's permission, admin menu, group and settings-section providers as
 * singletons. Then, only when a "zenvavel" connection string is configured, it swaps the API
 * availability and token policy for scoped services backed by persisted settings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Api.Services;

namespace Zenvavel.Platform.Features.Api;

internal sealed class ApiRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        var services = zenvavel.Services;

        services.AddSingleton<IPermissionProvider, ApiPermissionProvider>();
        services.AddSingleton<IAdminMenuProvider, ApiAdminMenuProvider>();
        services.AddSingleton<IApiGroupProvider, ApiCoreGroupProvider>();
        services.AddSingleton<IApiSettingsSectionProvider, Api.ApiSettingsSectionProvider>();

        // The settings-backed binding replaces the default registrations only
        // when a database connection is configured; otherwise the defaults stay.
        var connectionString = zenvavel.Configuration.GetConnectionString("zenvavel");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        // Removing the earlier registrations first means resolving either interface yields the
        // settings-backed type. IApiSecurityPolicySource is only added, never removed beforehand.
        services.RemoveAll<IApiAvailability>();
        services.RemoveAll<IApiTokenPolicy>();

        // Each interface is its own scoped registration, so within one scope the three interfaces
        // resolve to separate ApiRuntimeState instances.
        services.AddScoped<IApiAvailability, ApiRuntimeState>();
        services.AddScoped<IApiTokenPolicy, ApiRuntimeState>();
        services.AddScoped<IApiSecurityPolicySource, ApiRuntimeState>();
    }
}
