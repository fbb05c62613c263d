/*
 * Lists discovered plugin descriptors; Find looks one up by id, nullable result.
 */
namespace Zenvavel.Framework.Core.Plugins;

public interface IPluginCatalog
{
    IReadOnlyList<PluginDescriptor> Plugins { get; }

    PluginDescriptor? Find(string id);
}
