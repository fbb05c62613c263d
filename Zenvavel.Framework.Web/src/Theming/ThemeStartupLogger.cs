/*
 * Runs once when the host starts and writes the theming layer's status to structured logs:
 * developer sealing, themes admitted unsigned, loaded developer builds, the active chain or its
 * absence, and discovered themes that are unusable. It only reads the registry and the policy and
 * sealer registered under the themes key. StopAsync does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Modules;
using Zenvavel.Framework.Web.Plugins;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Logs the theming layer's startup posture when the host starts: which themes will
/// render, and why any discovered theme was skipped. Structured logs, never console output.
/// </summary>
internal sealed class ThemeStartupLogger : IHostedService
{
    private IThemeRegistry _registry;
    private UnsignedModulePolicy _unsignedPolicy;
    private DeveloperBuildSealer _sealer;
    private ILogger<ThemeStartupLogger> _logger;

    public ThemeStartupLogger(
        IThemeRegistry registry,
        [FromKeyedServices("zenvavel.modules.themes")] UnsignedModulePolicy unsignedPolicy,
        [FromKeyedServices("zenvavel.modules.themes")] DeveloperBuildSealer sealer,
        ILogger<ThemeStartupLogger> logger)
    {
        _registry = registry;
        _unsignedPolicy = unsignedPolicy;
        _sealer = sealer;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The shared plugin routine reports sealing, labelled "theme".
        PluginStartupLogger.ReportDeveloperSealing(_sealer, "theme", _logger);

        // Warns only when at least one theme was admitted unsigned; ordinal sorting keeps the
        // listed names in a stable order.
        if (_unsignedPolicy.Admitted.Count > 0)
        {
            _logger.LogWarning(
                "Theme signature enforcement was WAIVED for {Count} theme(s): {Themes}. Reason: {Reason}. "
                + "Unsigned themes must never be loaded on a production site — see '{ConfigurationKey}'.",
                _unsignedPolicy.Admitted.Count,
                string.Join(", ", _unsignedPolicy.Admitted.Order(StringComparer.Ordinal)),
                _unsignedPolicy.Reason,
                "Zenvavel:Themes:AllowUnsigned");
        }

        // Only loaded, developer-built themes get this warning; a missing signer fingerprint is
        // logged as unknown.
        foreach (var theme in _registry.All.Where(theme =>
                     theme.State == ThemeState.Loaded && theme.Distribution == ModuleDistribution.DeveloperBuilt))
        {
            _logger.LogWarning(
                "Theme '{Id}' v{Version} is a DEVELOPER BUILD, signed by key {Fingerprint} rather than by the version-control service. " +
                "It is loaded without a repository check and without a module licence, and only because this host runs in Development.",
                theme.Id,
                theme.Version,
                theme.SignerFingerprint ?? "unknown");
        }

        // An empty chain is a warning because the site then falls back to the platform layout.
        if (_registry.ActiveChain.Count == 0)
        {
            _logger.LogWarning(
                "Themes: none active. The site renders the platform's fallback layout until a theme is installed and activated ({Discovered} discovered).",
                _registry.All.Count);
        }
        else
        {
            // Example: a chain of child v1.0.0 and its parent base v2.1.0 logs "child v1.0.0 →
            // base v2.1.0".
            _logger.LogInformation(
                "Themes: active chain {Chain} ({Discovered} discovered).",
                string.Join(" → ", _registry.ActiveChain.Select(theme => theme.Id + " v" + theme.Version)),
                _registry.All.Count);
        }

        foreach (var theme in _registry.All)
        {
            // Loaded and Invalid themes are skipped; any other state is logged with its stored
            // error.
            if (theme.State is ThemeState.Loaded or ThemeState.Invalid)
            {
                continue;
            }

            _logger.LogWarning("Theme '{Id}' not usable ({State}): {Error}", theme.Id, theme.State, theme.Error);
        }

        // All logging above is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
