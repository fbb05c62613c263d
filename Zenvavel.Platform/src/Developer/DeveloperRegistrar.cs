using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;

namespace Zenvavel.Platform.Features.Developer;

internal sealed class DeveloperRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        var services = zenvavel.Services;
        services.AddSingleton<IPermissionProvider, DeveloperPermissionProvider>();
        services.AddSingleton<IAdminMenuProvider, DeveloperAdminMenuProvider>();
        services.AddScoped<Services.DeveloperKeyService>();
        // Token service and deployment log are only registered when a "zenvavel" connection string
        // is set; the key service is always registered.
        if (!string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            services.AddScoped<Services.DeveloperTokenService>();
            services.AddScoped<Services.DeveloperDeploymentLog>();
        }
    }
}
