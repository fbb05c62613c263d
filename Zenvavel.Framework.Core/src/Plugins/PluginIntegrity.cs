namespace Zenvavel.Framework.Core.Plugins;

/// <summary>Whether a plugin's entry assembly still matches the hash its manifest declares.</summary>
public enum PluginIntegrity
{
    Unverified,
    NotSigned,
    Valid,
    Invalid,
}
