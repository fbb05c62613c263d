using System.Collections.Concurrent;
using System.Reflection;
using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>
/// Which plugin a contributed type belongs to: the plugin whose assembly declares it. The loader records
/// each loaded plugin's assemblies; types of the host and the platform belong to no plugin.
/// </summary>
public static class PluginOwnership
{
    private static readonly ConcurrentDictionary<Assembly, string> Owners = new();

    /// <summary>Records <paramref name="assembly"/> as part of plugin <paramref name="pluginId"/>.</summary>
    public static void Register(Assembly assembly, string pluginId)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        Owners[assembly] = pluginId;
    }

    /// <summary>The id of the plugin that declares <paramref name="type"/>, or null for host types.</summary>
    public static string? PluginIdOf(Type? type) =>
        type is not null && Owners.TryGetValue(type.Assembly, out var id) ? id : null;

    /// <summary>
    /// Whether a contribution of <paramref name="type"/> applies to the current site: host types always,
    /// plugin types while their plugin is enabled here. A null type (a contribution whose owner is gone) never does.
    /// </summary>
    public static bool IsEnabledHere(Type? type, IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        if (type is null)
        {
            return false;
        }

        var pluginId = PluginIdOf(type);
        return pluginId is null || services.GetService<ISitePluginGate>()?.IsEnabled(pluginId) != false;
    }
}
