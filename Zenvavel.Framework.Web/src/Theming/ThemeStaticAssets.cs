using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>Registers static files for usable themes.</summary>
public static class ThemeStaticAssets
{
    /// <summary>
    /// Mounts each usable theme's asset folder through the module static-asset mounting.
    /// </summary>
    /// <param name="app">The web application.</param>
    /// <returns>The same application for chaining.</returns>
    public static WebApplication UseThemeStaticAssets(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        var registry = app.Services.GetService<IThemeRegistry>();
        // Without a registered registry no theme assets are mounted and the app is returned
        // unchanged.
        if (registry is null)
        {
            return app;
        }

        var logger = app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger(typeof(ThemeStaticAssets).FullName!);

        // Only usable themes are mounted; a theme with no asset module or directory is passed over
        // silently.
        foreach (var theme in registry.All.Where(theme => theme.State == ThemeState.Loaded))
        {
            if (!string.IsNullOrEmpty(theme.AssetModule) && !string.IsNullOrEmpty(theme.Directory))
            {
                ModuleStaticAssets.TryMount(app, theme.AssetModule!, theme.Directory!, logger, "Theme '" + theme.Id + "'");
            }
        }

        return app;
    }
}
