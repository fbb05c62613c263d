using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Framework.Core.Theming;

/// <summary>A discovered theme and what became of it at start-up.</summary>
public sealed class ThemeDescriptor
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required string Version { get; init; }

    public string Author { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>The theme this one inherits from, if any.</summary>
    public string? Parent { get; init; }

    /// <summary>Ids of the plugins the theme needs.</summary>
    public IReadOnlyList<string> Dependencies { get; init; } = [];

    public ThemeState State { get; init; }

    /// <summary>Why the theme is not usable, when it is not.</summary>
    public string? Error { get; init; }

    /// <summary>The theme's folder; null for a theme compiled into an assembly.</summary>
    public string? Directory { get; init; }

    /// <summary>The module name the theme's static files are served under; null inherits the parent's.</summary>
    public string? AssetModule { get; init; }

    /// <summary>The screenshot's file name inside <see cref="Directory"/>.</summary>
    public string? Image { get; init; }

    public string? SettingsUrl { get; init; }

    public string? SetupUrl { get; init; }

    public ModuleLicenseTier LicenseTier { get; init; }

    public ModuleDistribution Distribution { get; init; }

    /// <summary>The fingerprint of the key the theme package was signed with.</summary>
    public string? SignerFingerprint { get; init; }

    /// <summary>Menu items the theme adds to panels that accept theme contributions.</summary>
    public IReadOnlyList<PanelMenuItem> PanelMenus { get; init; } = [];

    public bool IsLoaded => State == ThemeState.Loaded;
}
