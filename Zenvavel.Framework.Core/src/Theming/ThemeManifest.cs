namespace Zenvavel.Framework.Core.Theming;

/// <summary>A theme's <c>theme.json</c>, as read before validation.</summary>
public sealed class ThemeManifest
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Three-part version of the theme.</summary>
    public string Version { get; set; } = string.Empty;

    public string? Author { get; set; }

    public string? Description { get; set; }

    /// <summary>The range of platform versions the theme supports.</summary>
    public string? PlatformVersion { get; set; }

    /// <summary>The id of the theme this one inherits views and assets from.</summary>
    public string? Parent { get; set; }

    /// <summary>The theme's assembly file name, relative to its folder.</summary>
    public string? EntryAssembly { get; set; }

    /// <summary>The module name the theme's static files are served under.</summary>
    public string? AssetModule { get; set; }

    /// <summary>The screenshot's file name inside the theme folder.</summary>
    public string? Image { get; set; }

    public string? SettingsUrl { get; set; }

    public string? SetupUrl { get; set; }

    /// <summary>Ids of the plugins the theme needs.</summary>
    public List<string> Dependencies { get; set; } = [];

    /// <summary>SHA-256 of the entry assembly, as hex.</summary>
    public string? Sha256 { get; set; }

    /// <summary>The licence tier ("free" or "pro").</summary>
    public string? License { get; set; }

    /// <summary>How the theme is distributed.</summary>
    public string? Distribution { get; set; }
}
