/*
 * Wires the taxonomy feature into the service container in two tiers. The permission provider, the
 * admin menu provider, the core taxonomy provider and the registry are added as singletons on
 * every run. Everything that depends on PlatformDbContext is added only when a non-blank
 * "zenvavel" connection string is configured. That database tier adds per-request admin and
 * content services, a sitemap provider, a hosted seeder, and two menu item sources built from the
 * same class with different arguments.
 */
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Taxonomy.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Zenvavel.Platform.Features.Taxonomy;

internal sealed class TaxonomyRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        zenvavel.Services.AddSingleton<IPermissionProvider, TaxonomyPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, TaxonomyAdminMenuProvider>();

        // Provider and registry are always registered, so consumer modules can
        // inject ITaxonomyRegistry unconditionally.
        zenvavel.Services.AddSingleton<ITaxonomyProvider, CoreTaxonomyProvider>();
        zenvavel.Services.AddSingleton<ITaxonomyRegistry, TaxonomyRegistry>();

        // If the "zenvavel" connection string is missing or blank, every database-backed taxonomy
        // service is skipped.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        zenvavel.Services.AddScoped<TermAdminService>();
        zenvavel.Services.AddScoped<IContentTaxonomyService, ContentTaxonomyService>();
        zenvavel.Services.AddScoped<ISitemapProvider, TaxonomySitemapProvider>();
        zenvavel.Services.AddHostedService<TaxonomySeederHostedService>();

        // A factory lambda is needed here because the source takes plain string and number
        // arguments that the container cannot resolve by itself. The same interface is registered
        // twice, so resolving all IMenuItemSourceProvider instances yields both the category
        // source and the tag source.
        zenvavel.Services.AddScoped<IMenuItemSourceProvider>(provider => new TermMenuItemSourceProvider(
            provider.GetRequiredService<PlatformDbContext>(),
            provider.GetRequiredService<ICultureContext>(),
            "category",
            "term:category",
            "دسته‌ها",
            "/category",
            40));

        zenvavel.Services.AddScoped<IMenuItemSourceProvider>(provider => new TermMenuItemSourceProvider(
            provider.GetRequiredService<PlatformDbContext>(),
            provider.GetRequiredService<ICultureContext>(),
            "tag",
            "term:tag",
            "برچسب‌ها",
            "/tag",
            50));
    }
}
