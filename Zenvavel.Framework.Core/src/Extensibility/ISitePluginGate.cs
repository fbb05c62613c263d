namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>Tells whether a plugin is enabled for the current site.</summary>
public interface ISitePluginGate
{
    bool IsEnabled(string pluginId);
}
