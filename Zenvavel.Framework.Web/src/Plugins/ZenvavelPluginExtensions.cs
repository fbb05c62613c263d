using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Options;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>
/// Registers plugin discovery, signing, licence and loading services on the builder; each step
/// below depends on the one before it.
/// </summary>
public static class ZenvavelPluginExtensions
{
    /// <summary>
    /// Discovers plugins under the configured plugins path (resolved against the
    /// content root) and registers them.
    /// </summary>
    public static IZenvavelBuilder AddPlugins(
        this IZenvavelBuilder zenvavel, IReadOnlySet<string> enabledPluginIds)
    {
        ArgumentNullException.ThrowIfNull(zenvavel);
        ArgumentNullException.ThrowIfNull(enabledPluginIds);

        // A missing "Zenvavel" section falls back to default options instead of failing.
        var options = zenvavel.Configuration.GetSection("Zenvavel").Get<ZenvavelOptions>() ?? new();
        // Path.Combine returns PluginsPath unchanged when it is already rooted, so an absolute
        // setting ignores the content root.
        var pluginsPath = Path.GetFullPath(Path.Combine(zenvavel.Environment.ContentRootPath, options.PluginsPath));

        // An absent key reads as false, so safe mode is off unless configured.
        var safeMode = zenvavel.Configuration.GetValue<bool>("Zenvavel:Plugins:SafeMode");

        // Seal the plugin folder when this is a developer build; each plugin directory is
        // identified by the (id, version) of its manifest.
        var sealer = DeveloperBuildSealer.Resolve(zenvavel.Environment);
        sealer.SealAll(pluginsPath, "plugin.json", directory =>
            PluginManifestReader.TryRead(directory, out var sealManifest, out _) && sealManifest is not null
                ? (sealManifest.Id, sealManifest.Version) : null);
        // The sealer and the unsigned policy share one key but differ in type, so each resolves
        // separately.
        zenvavel.Services.AddKeyedSingleton("zenvavel.modules.plugins", sealer);

        var unsignedPolicy = UnsignedModulePolicy.Resolve(
            ExtensionKind.Plugin, zenvavel.Configuration, zenvavel.Environment);
        zenvavel.Services.AddKeyedSingleton("zenvavel.modules.plugins", unsignedPolicy);

        var licensePolicy = ModuleLicensePolicy.Resolve(zenvavel.Configuration, zenvavel.Environment);
        zenvavel.Services.AddSingleton(licensePolicy);

        // Capture the host's registrations before any plugin adds its own.
        var protectedServices = ModuleServiceRegistrationGuard.CaptureProtectedServices(zenvavel.Services);

        var installedSystemVersion =
            Zenvavel.Framework.Infrastructure.Updates.SystemVersionProvider.ReadInstalledVersion(
                zenvavel.Environment.ContentRootPath);

        // Loading needs the seal, both policies and the installed system version, so it comes
        // after them.
        var loaded = new PluginLoader(zenvavel.Configuration, zenvavel.Environment, installedSystemVersion)
            .LoadAll(pluginsPath, zenvavel.Services, unsignedPolicy, licensePolicy, safeMode, enabledPluginIds);

        // Re-pin the captured host registrations after the plugins have loaded.
        ModuleServiceRegistrationGuard.RepinProtectedServices(zenvavel.Services, protectedServices);

        zenvavel.Services.AddSingleton<IPluginCatalog>(new PluginCatalog(loaded));
        // Only plugins with IsLoaded set are listed; the catalog above still holds every
        // discovered plugin.
        zenvavel.Services.AddSingleton(new LoadedPluginIds(loaded
            .Where(plugin => plugin.IsLoaded)
            .Select(plugin => plugin.Id)));
        zenvavel.Services.AddSingleton<IPluginSetupState, PluginSetupState>();
        zenvavel.Services.AddHostedService<PluginStartupLogger>();

        return zenvavel;
    }

    /// <summary>The plugin ids that actually loaded after disabled/failed plugins were removed.</summary>
    public static IReadOnlySet<string> GetLoadedPluginIds(this IZenvavelBuilder zenvavel)
    {
        ArgumentNullException.ThrowIfNull(zenvavel);

        var descriptor = zenvavel.Services.LastOrDefault(service => service.ServiceType == typeof(LoadedPluginIds));
        return descriptor?.ImplementationInstance is LoadedPluginIds loadedIds
            ? loadedIds.Ids
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

public sealed class LoadedPluginIds
{
    /// <summary>
    /// Ids compare ignoring case, so "Foo" and "foo" count as one plugin.
    /// </summary>
    public LoadedPluginIds(IEnumerable<string> ids) =>
        Ids = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);

    public IReadOnlySet<string> Ids { get; }
}
