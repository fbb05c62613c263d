/*
 * At host start, opens one DI scope, resolves every registered IPluginMigrator and runs each in
 * turn while row-security exemption is active. A migrator that throws is logged and the rest still
 * run, so startup goes on. Stopping does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Tenancy;

namespace Zenvavel.Platform.Features.Plugins.Services;

/// <summary>
///     Runs each loaded plugin's EF Core migrations at application startup (16). Core migrations are handled
///     by the host's own <c>CreateDbAsync</c>; this runner is how a plugin's tables get created.
/// </summary>
internal sealed class PluginMigrationRunner : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PluginMigrationRunner> _logger;

    public PluginMigrationRunner(IServiceProvider serviceProvider, ILogger<PluginMigrationRunner> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The async scope disposes scoped services such as contexts only after every migrator has
        // finished.
        await using var scope = _serviceProvider.CreateAsyncScope();

        // The exemption lasts until this block ends, so it covers each migrator.
        using (SiteRowSecurityMode.Exempt())
        {
            var migrators = scope.ServiceProvider.GetServices<IPluginMigrator>().ToList();
            if (migrators.Count == 0)
            {
                return;
            }

            foreach (var migrator in migrators)
            {
                try
                {
                    // Migrators run one at a time. A cancellation exception is an Exception, so it
                    // is logged like any failure and the loop continues.
                    await migrator.MigrateAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Plugin migrator {Migrator} failed.", migrator.GetType().FullName);
                }
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
