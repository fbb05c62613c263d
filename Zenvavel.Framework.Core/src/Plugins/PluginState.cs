namespace Zenvavel.Framework.Core.Plugins;

/// <summary>Where a discovered plugin stands after startup.</summary>
public enum PluginState
{
    /// <summary>Found and valid, not enabled.</summary>
    Available,
    /// <summary>Installed, not yet loaded.</summary>
    Installed,
    Loaded,
    DisabledByOperator,
    /// <summary>Its manifest or files are unusable.</summary>
    Invalid,
    /// <summary>Needs another platform version or a missing dependency.</summary>
    Incompatible,
    /// <summary>Loading or starting threw.</summary>
    Failed,
}
