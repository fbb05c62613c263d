namespace Zenvavel.Framework.Core.Plugins;

/// <summary>Whether a plugin's own setup step has been finished since it was (re)enabled.</summary>
public interface IPluginSetupState
{
    /// <summary>True for a plugin with no setup step, or once its setup was marked complete.</summary>
    bool IsComplete(string pluginId);

    /// <summary>Marks the plugin's setup finished; its setup page calls this.</summary>
    void MarkComplete(string pluginId);

    /// <summary>Asks for the setup step again, e.g. after the plugin is reinstalled.</summary>
    void Reset(string pluginId);
}
