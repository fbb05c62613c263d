/*
 * Finishes plugin deletions that were deferred to the next process start. When the host starts,
 * each subdirectory of the plugins folder is checked for a ".pending-delete" marker whose text is
 * the plugin id. Marked directories are deleted recursively, and the ids of the removed ones are
 * then used to delete the matching InstalledPlugin rows through one scoped database context. File
 * errors leave the directory in place for a later start, and database errors are only logged; the
 * file deletes are not undone.
 */
using Zenvavel.Framework.Core.Options;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Plugins.Domain;

using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Zenvavel.Platform.Features.Plugins.Services;

internal sealed class PluginDeletionService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IWebHostEnvironment _environment;
    private readonly IOptions<ZenvavelOptions> _options;
    private readonly ILogger<PluginDeletionService> _logger;

    public PluginDeletionService(
        IServiceProvider serviceProvider,
        IWebHostEnvironment environment,
        IOptions<ZenvavelOptions> options,
        ILogger<PluginDeletionService> logger)
    {
        _serviceProvider = serviceProvider;
        _environment = environment;
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A relative PluginsPath is resolved against the content root, so root /app with "plugins"
        // gives /app/plugins. Path.Combine uses an absolute PluginsPath as is.
        var root = Path.GetFullPath(Path.Combine(_environment.ContentRootPath, _options.Value.PluginsPath));
        if (!Directory.Exists(root))
        {
            return;
        }

        var toRemove = new List<(string Path, string Id)>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var marker = Path.Combine(directory, ".pending-delete");
            if (!File.Exists(marker))
            {
                continue;
            }
            var pluginId = string.Empty;
            try
            {
                pluginId = (await File.ReadAllTextAsync(marker, cancellationToken).ConfigureAwait(false)).Trim();
                Directory.Delete(directory, recursive: true);
                _logger.LogInformation("Deleted plugin directory '{Directory}'.", directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Still locked or not permitted; retried on the next start.
                _logger.LogWarning(exception, "Could not delete plugin directory '{Directory}'; will retry next start.", directory);
                // The delete may have removed the marker before failing, so it is written back.
                if (Directory.Exists(directory) && !File.Exists(marker))
                {
                    try
                    {
                        // Writes back the id read earlier, so the next start can still match and
                        // remove the InstalledPlugin row.
                        File.WriteAllText(marker, pluginId);
                    }
                    catch (Exception markerException) when (markerException is IOException or UnauthorizedAccessException)
                    {
                        _logger.LogWarning(markerException, "Could not restore the delete marker in '{Directory}'.", directory);
                    }
                }
                continue;
            }

            // A marker with blank text still gets its directory deleted, but no InstalledPlugin
            // row is removed for it.
            if (!string.IsNullOrEmpty(pluginId))
            {
                toRemove.Add((directory, pluginId));
            }
        }

        if (toRemove.Count == 0)
        {
            return;
        }

        // The DbContext is resolved from a fresh scope created here, because this service holds
        // only the root provider.
        await using var scope = _serviceProvider.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
        // The ids are gathered into one set, so all matching rows are fetched with a single query
        // and removed with a single SaveChanges.
        var ids = toRemove.Select(static item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            var rows = await dbContext.Set<InstalledPlugin>()
                .Where(row => ids.Contains(row.PluginId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            if (rows.Count > 0)
            {
                dbContext.Set<InstalledPlugin>().RemoveRange(rows);
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Not fatal: the directories are already gone.
            _logger.LogWarning(exception, "Deleted plugin directories but could not remove their InstalledPlugin rows.");
        }
    }

    /// <summary>
    /// All work happens in StartAsync, so there is nothing to stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
