/*
 * Wires the SEO feature into the service container. Four providers are registered as singletons
 * unconditionally. The database-backed settings, sitemap and redirect services are added as scoped
 * services only when a connection string is configured.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Seo.Api;
using Zenvavel.Platform.Features.Seo.Services;

namespace Zenvavel.Platform.Features.Seo;
internal sealed class SeoRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // These four singletons do not depend on configuration, so the menu, permissions, reserved
        // paths and API section exist even without a database.
        zenvavel.Services.AddSingleton<IPermissionProvider, SeoPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, SeoAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IReservedContentPathProvider, SeoReservedPathProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider, SeoApiSectionProvider>();

        // Database-backed SEO services are added only when the "zenvavel" connection string is
        // non-blank. Without it, ISiteSeoSettingsProvider, ISitemapProvider and SeoRedirectService
        // cannot be resolved.
        if (!string.IsNullOrWhiteSpace(
                zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            // Scoped lifetime gives each request scope its own instance of these services.
            zenvavel.Services.AddScoped<ISiteSeoSettingsProvider, SiteSeoSettingsProvider>();
            zenvavel.Services.AddScoped<ISitemapProvider, CoreSitemapProvider>();
            zenvavel.Services.AddScoped<SeoRedirectService>();
        }
    }
}
