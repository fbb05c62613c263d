using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>A plugin is enabled for the site when it loaded: the enabled set is read from the installed state at start.</summary>
internal sealed class LoadedPluginGate(IServiceProvider services) : ISitePluginGate
{
    public bool IsEnabled(string pluginId) =>
        !string.IsNullOrWhiteSpace(pluginId) && services.GetService<LoadedPluginIds>()?.Ids.Contains(pluginId) == true;
}
