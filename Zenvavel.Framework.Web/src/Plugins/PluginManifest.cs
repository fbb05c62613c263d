/*
 * Holds the fields deserialized from plugin.json. Non-nullable strings start empty, so a missing
 * property reads as blank, which the reader rejects for id, displayName and version.
 */
namespace Zenvavel.Framework.Web.Plugins;

/// <summary>A plugin's <c>plugin.json</c>.</summary>
public sealed class PluginManifest
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string? Author { get; set; }

    public string? Description { get; set; }

    public string? PlatformVersion { get; set; }

    public string? EntryAssembly { get; set; }

    public string? Image { get; set; }

    public string? SettingsUrl { get; set; }

    public string? SetupUrl { get; set; }

    /// <summary>
    /// Starts empty, but an explicit JSON null sets it to null, which the reader treats as invalid.
    /// </summary>
    public List<string> Dependencies { get; set; } = [];

    public string? Sha256 { get; set; }

    public string? SignerFingerprint { get; set; }

    public string? License { get; set; }

    public string? Distribution { get; set; }
}
