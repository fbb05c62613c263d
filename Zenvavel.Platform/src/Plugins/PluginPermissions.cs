namespace Zenvavel.Platform.Features.Plugins;

/// <summary>Permission keys contributed by the plugins feature folder.</summary>
public static class PluginPermissions
{
    /// <summary>Permission category for plugin administration.</summary>
    public const string Category = "Plugins";

    /// <summary>Plugin package activation, deactivation, removal, and backup.</summary>
    public const string Manage = "admin.plugins.manage";

    /// <summary>Installing a plugin from a PPM package.</summary>
    public const string Install = "admin.plugins.install";
}
