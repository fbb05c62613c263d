/*
 * Runs the region seeder once at host start inside its own dependency-injection scope, and does
 * nothing at stop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Zenvavel.Platform.Features.Geo.Services;

/// <summary>Seeds the embedded geographic reference dataset once when the host starts.</summary>
internal sealed class GeographicRegionSeederHostedService : IHostedService
{
    private readonly IServiceProvider serviceProvider;

    public GeographicRegionSeederHostedService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The seeder and its DbContext are registered as scoped services, so a scope is created
        // here and disposed after seeding.
        await using var scope = this.serviceProvider.CreateAsyncScope();
        var seeder = scope.ServiceProvider.GetRequiredService<GeographicRegionSeeder>();
        // Errors from seeding propagate out of StartAsync.
        await seeder.SeedAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
