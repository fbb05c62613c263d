using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Plugins.Domain;

namespace Zenvavel.Platform.Features.Plugins.Services;

/// <summary>
///     Makes the database match what is physically deployed (29). Plugins are discovered from disk at runtime,
///     so without this a newly deployed plugin would have no <see cref="InstalledPlugin" /> row — it would
///     appear only by accident of one having been toggled.
/// </summary>
internal sealed class PluginReconciler : IHostedService
{
    /// <summary>
    /// The DbContext is resolved from its own scope in StartAsync; a hosted service has no request
    /// scope.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IPluginCatalog _catalog;
    private readonly ILogger<PluginReconciler> _logger;

    public PluginReconciler(IServiceProvider serviceProvider, IPluginCatalog catalog,
        ILogger<PluginReconciler> logger)
    {
        _serviceProvider = serviceProvider;
        _catalog = catalog;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Anything the loader could not even identify has no stable id to reconcile against.
        var discovered = _catalog.Plugins.Where(plugin => plugin.State is PluginState.Loaded or PluginState.Available
                                                         or PluginState.Incompatible or PluginState.Failed)
            .ToList();
        // Returns before touching the database when nothing was discovered.
        if (discovered.Count == 0)
        {
            return;
        }

        await using var scope = _serviceProvider.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();

        try
        {
            // Keyed case-insensitively so a stored id differing only in case counts as the same
            // plugin and is not duplicated.
            var rows = await dbContext.Set<InstalledPlugin>()
                .ToDictionaryAsync(row => row.PluginId, StringComparer.OrdinalIgnoreCase, cancellationToken)
                .ConfigureAwait(false);

            var stale = 0;
            foreach (var descriptor in discovered)
            {
                // Rows are only added or updated here, never removed, so records of plugins taken
                // off disk remain.
                if (!rows.TryGetValue(descriptor.Id, out var row))
                {
                    // New files, no row: record it as installed but disabled. It has never run, so
                    // loading it silently would defeat the whole point of opt-in plugins.
                    dbContext.Set<InstalledPlugin>().Add(new InstalledPlugin
                    {
                        PluginId = descriptor.Id,
                        Version = descriptor.Version,
                        IsEnabled = false,
                        InstalledOnUtc = DateTimeOffset.UtcNow
                    });
                    stale++;
                    _logger.LogInformation("Discovered new plugin '{Id}' v{Version} (installed, disabled).",
                        descriptor.Id, descriptor.Version);

                    continue;
                }

                // Versions compare ordinally; any textual difference, including case, counts as a
                // change.
                if (!string.Equals(row.Version, descriptor.Version, StringComparison.Ordinal))
                {
                    row.Version = descriptor.Version;
                    stale++;
                }
            }

            // stale counts both inserts and version updates; with none, no save is issued.
            if (stale > 0)
            {
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Table may not be migrated yet on this very first start; the next start reconciles.
            _logger.LogWarning(exception, "Plugin reconciliation skipped; the InstalledPlugins table may not be migrated yet.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
