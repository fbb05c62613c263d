/*
 * Sets up themes at startup by working out whether loading is allowed, sealing developer builds,
 * resolving the unsigned and license policies, running the loader and registering the resulting
 * registry. The protected-service snapshot is taken before LoadAll, which receives the service
 * collection, and is applied again afterwards, so calls must keep that order.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Installation;
using Zenvavel.Framework.Web.Modules;
using Zenvavel.Framework.Infrastructure.Updates;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>Registers the theme system: discovery, loading and the registry.</summary>
public static class ZenvavelThemeExtensions
{
    /// <summary>
    /// Takes no site-specific themes and forwards an empty list.
    /// </summary>
    public static IZenvavelBuilder AddThemes(
        this IZenvavelBuilder zenvavel,
        string? activeThemeId,
        IReadOnlySet<string> loadedPluginIds)
        => zenvavel.AddThemes(activeThemeId, Array.Empty<string>(), loadedPluginIds);

    public static IZenvavelBuilder AddThemes(
            this IZenvavelBuilder zenvavel,
            string? activeThemeId,
            IReadOnlyList<string> siteThemeIds,
            IReadOnlySet<string> loadedPluginIds)
    {
        ArgumentNullException.ThrowIfNull(siteThemeIds);
        ArgumentNullException.ThrowIfNull(zenvavel);
        ArgumentNullException.ThrowIfNull(loadedPluginIds);
        ThemePaths paths = ThemePaths.Resolve(zenvavel.Environment, zenvavel.Configuration);

        string? safeModeMessage = null;

        // The SafeMode flag is checked before the install state. Either message goes to LoadAll
        // instead of skipping the call, so the loader still runs.
        if (zenvavel.Configuration.GetValue<bool>("Zenvavel:Themes:SafeMode"))
        {
            safeModeMessage = "Safe mode: no theme was loaded.";
        }
        else if (!new InstallationState(zenvavel.Configuration).IsInstalled)
        {
            safeModeMessage = "The site is not installed yet: no theme was loaded.";
        }

        DeveloperBuildSealer themeBuildSealer = DeveloperBuildSealer.Resolve(zenvavel.Environment);


        // The callback yields a theme's id and version only when theme.json reads successfully
        // into a manifest; otherwise it returns null for that directory.
        themeBuildSealer.SealAll(
            paths.ThemesRoot,
            "theme.json",
            directory => ThemeManifestReader.TryRead(directory, out ThemeManifest? manifest, out _) && manifest is not null
                ? (manifest.Id, manifest.Version)
                : null);


        // The sealer and the unsigned policy share the same key and are told apart only by their
        // service type.
        zenvavel.Services.AddKeyedSingleton("zenvavel.modules.themes", themeBuildSealer);

       

        UnsignedModulePolicy themeUnsignedPolicy = UnsignedModulePolicy.Resolve(
            ExtensionKind.Theme, zenvavel.Configuration, zenvavel.Environment);

        zenvavel.Services.AddKeyedSingleton("zenvavel.modules.themes", themeUnsignedPolicy);

        // resolve the license

        ModuleLicensePolicy moduleLicense = zenvavel.Services
            .LastOrDefault(service => service.ServiceType == typeof(ModuleLicensePolicy))
               ?.ImplementationInstance as ModuleLicensePolicy
               ?? ModuleLicensePolicy.Resolve(zenvavel.Configuration, zenvavel.Environment);

        // Captured before LoadAll so whatever themes register can be checked against it by the
        // repin below.
        ProtectedServiceSnapshot themeProtectedServices =
            ModuleServiceRegistrationGuard.CaptureProtectedServices(zenvavel.Services);

        // The installed version read from the content root is given to the loader.
        string installedApplicationVersion = SystemVersionProvider.ReadInstalledVersion(zenvavel.Environment.ContentRootPath);

        ThemeLoader loader = new(
            zenvavel.Configuration,
            zenvavel.Environment,
            installedApplicationVersion);

        // A null, empty or whitespace active id falls back to "default".
        ThemeLoader.Result result = loader.LoadAll(
            paths.ThemesRoot,
            string.IsNullOrWhiteSpace(activeThemeId) ? "default" : activeThemeId!,
            zenvavel.Services,
            themeUnsignedPolicy,
            moduleLicense,
            safeModeMessage,
            loadedPluginIds,
            siteThemeIds);

        ModuleServiceRegistrationGuard.RepinProtectedServices(zenvavel.Services, themeProtectedServices);
        // ThemeContext falls back to the first entry of ActiveChain when a site has no valid theme
        // choice, and to an empty id if the chain is empty.
        zenvavel.Services.AddSingleton<IThemeRegistry>(new ThemeRegistry(result.Themes, result.ActiveChain));

        zenvavel.Services.AddHostedService<ThemeStartupLogger>();

        return zenvavel;
    }
}
