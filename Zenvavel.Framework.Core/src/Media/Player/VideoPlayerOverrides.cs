using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Media.Player;

/// <summary>What one placement changes of the site's player settings; <c>null</c> keeps the setting.</summary>
public sealed record VideoPlayerOverrides
{
    /// <summary>"auto", "dark" or "light".</summary>
    public string? Theme { get; init; }

    /// <summary>"#rgb" or "#rrggbb".</summary>
    public string? Accent { get; init; }

    public int? Radius { get; init; }

    public bool? Autoplay { get; init; }

    public bool? Muted { get; init; }

    public bool? Loop { get; init; }

    /// <summary>"none", "metadata" or "auto".</summary>
    public string? Preload { get; init; }

    public bool? Keyboard { get; init; }

    public bool? Gestures { get; init; }

    public bool? Pip { get; init; }

    /// <summary><c>false</c> hides the download button; it never shows one the settings hide.</summary>
    public bool? Download { get; init; }

    /// <summary>"player", "blocked" or "native".</summary>
    public string? ContextMenu { get; init; }

    /// <summary>Whether to show the brand badge.</summary>
    public bool? Brand { get; init; }

    public bool? TitleOverlay { get; init; }

    /// <summary>Where playback starts, in seconds.</summary>
    public int? StartAt { get; init; }

    public VideoPlayerChromeOverrides Chrome { get; init; } = new();
}
