/*
 * Keeps the plugin list as given and answers case-insensitive lookups by id through a dictionary
 * built once from it.
 */
using Zenvavel.Framework.Core.Plugins;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>The discovered set of plugins, in dependency order.</summary>
internal sealed class PluginCatalog : IPluginCatalog
{
    private readonly Dictionary<string, PluginDescriptor> _byId;

    public PluginCatalog(IReadOnlyList<PluginDescriptor> plugins)
    {
        ArgumentNullException.ThrowIfNull(plugins);

        Plugins = plugins;
        // Ids differing only by case, such as Foo and foo, count as duplicates, so ToDictionary
        // throws.
        _byId = plugins.ToDictionary(plugin => plugin.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public IReadOnlyList<PluginDescriptor> Plugins { get; }

    /// <inheritdoc />
    public PluginDescriptor? Find(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        // An unknown id returns null rather than throwing.
        return _byId.GetValueOrDefault(id);
    }
}
