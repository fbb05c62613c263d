using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Geography;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Geo.Services;
using Zenvavel.Platform.Features.Geo.Workflow;

namespace Zenvavel.Platform.Features.Geo;

/// <summary>Registers the geographic reference data services: the region store, the idempotent embedded
/// dataset seeder and the dependent workflow data sources (provinces, cities).</summary>
internal sealed class GeoRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Without a "zenvavel" connection string there is no database to seed or query, so none of
        // the geography services, data sources or the seeder are registered.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        // Both data sources are registered under IWorkflowDataSource, so they are resolved as a
        // set; each is told apart by its Key.
        zenvavel.Services.AddScoped<IGeographyService, GeographyService>();
        zenvavel.Services.AddScoped<GeographicRegionSeeder>();
        zenvavel.Services.AddScoped<IWorkflowDataSource, ProvinceDataSource>();
        zenvavel.Services.AddScoped<IWorkflowDataSource, CityDataSource>();
        // The hosted service resolves the scoped seeder from its own scope, since a hosted service
        // outlives any request scope.
        zenvavel.Services.AddHostedService<GeographicRegionSeederHostedService>();
    }
}
