/*
 * At host start, warns about modules the developer sealer signed or failed to sign, plugins
 * admitted without a signature, and loaded developer builds. It then logs how many plugins loaded
 * out of those discovered, and warns once for each plugin that ended in a state other than Loaded
 * or Installed. The policy and sealer are the instances keyed for plugins. ReportDeveloperSealing
 * is static and takes the noun, so other module kinds can reuse it with their own sealer.
 */
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>
/// Logs the plugin layer's startup posture when the host starts: developer sealing, waived signatures,
/// developer builds, and why any discovered plugin did not load.
/// </summary>
internal sealed class PluginStartupLogger(
    IPluginCatalog catalog,
    [FromKeyedServices("zenvavel.modules.plugins")] UnsignedModulePolicy unsignedPolicy,
    [FromKeyedServices("zenvavel.modules.plugins")] DeveloperBuildSealer sealer,
    ILogger<PluginStartupLogger> logger) : IHostedService
{
    /// <summary>Reports what the developer sealer did at this start, for plugins or themes.</summary>
    public static void ReportDeveloperSealing(DeveloperBuildSealer sealer, string noun, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(sealer);
        ArgumentNullException.ThrowIfNull(logger);

        // Nothing is logged when the sealer sealed nothing; its failures are still reported below.
        if (sealer.Sealed.Count > 0)
        {
            logger.LogWarning(
                "Sealed {Count} developer-built {Noun}(s) with this machine's key {Fingerprint}: {Modules}. They load only in Development.",
                sealer.Sealed.Count, noun, sealer.Fingerprint, string.Join(", ", sealer.Sealed));
        }

        foreach (var failure in sealer.Failures)
        {
            logger.LogWarning("A developer-built {Noun} could not be sealed: {Failure}", noun, failure);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ReportDeveloperSealing(sealer, "plugin", logger);

        // Lists the waived plugins in ordinal order, so the same set always logs the same way.
        if (unsignedPolicy.Admitted.Count > 0)
        {
            logger.LogWarning(
                "Plugin signature enforcement was WAIVED for {Count} plugin(s): {Plugins}. Reason: {Reason}. "
                + "Unsigned plugins must never be loaded on a production site — see '{ConfigurationKey}'.",
                unsignedPolicy.Admitted.Count,
                string.Join(", ", unsignedPolicy.Admitted.Order(StringComparer.Ordinal)),
                unsignedPolicy.Reason,
                unsignedPolicy.ConfigurationKey);
        }

        // Only developer builds that actually loaded are reported; one that failed appears in the
        // not-loaded warnings instead.
        foreach (var plugin in catalog.Plugins.Where(plugin => plugin.IsLoaded && plugin.Distribution == ModuleDistribution.DeveloperBuilt))
        {
            logger.LogWarning(
                "Plugin '{Id}' v{Version} is a DEVELOPER BUILD; it is loaded without a repository check and without a module licence, only because this host runs in Development.",
                plugin.Id, plugin.Version);
        }

        logger.LogInformation(
            "Plugins: {Loaded} loaded of {Discovered} discovered.",
            catalog.Plugins.Count(plugin => plugin.IsLoaded), catalog.Plugins.Count);

        // Installed plugins are left out because they are simply not enabled. Incompatible,
        // Invalid, Failed and safe-mode plugins each get a warning with their error.
        foreach (var plugin in catalog.Plugins.Where(plugin => plugin.State is not (PluginState.Loaded or PluginState.Installed)))
        {
            logger.LogWarning("Plugin '{Id}' not loaded ({State}): {Error}", plugin.Id, plugin.State, plugin.Error);
        }

        // All the work above is synchronous, so the task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stopping needs no work.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
