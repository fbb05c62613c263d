using Zenvavel.Framework.Core.Media.Player;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>The player's behaviour for one embed: the site settings with the embed's overrides applied.</summary>
public sealed record VideoPlayerOptions
{
    /// <summary><c>auto</c>, <c>dark</c> or <c>light</c>.</summary>
    public string? Theme { get; init; }

    public string? Accent { get; init; }

    public int Radius { get; init; }

    public string? AspectRatio { get; init; }

    public bool Autoplay { get; init; }

    public bool Muted { get; init; }

    public bool Loop { get; init; }

    public string? Preload { get; init; }

    public IReadOnlyList<double> Rates { get; init; } = [];

    public int SeekStep { get; init; }

    public bool Keyboard { get; init; }

    public bool Gestures { get; init; }

    public bool Pip { get; init; }

    public bool Download { get; init; }

    /// <summary><c>player</c>, <c>blocked</c> or <c>native</c>.</summary>
    public string? ContextMenu { get; init; }

    public bool Ambient { get; init; }

    public VideoPlayerBrand? Brand { get; init; }

    public bool TitleOverlay { get; init; }

    public bool Remember { get; init; }

    public int ResumeThreshold { get; init; }

    /// <summary>Seconds to start at; null starts at the beginning or the remembered position.</summary>
    public int? StartAt { get; init; }

    public VideoPlayerWatermark? Watermark { get; init; }

    public VideoPlayerLiveOptions? Live { get; init; }

    public VideoPlayerChrome? Chrome { get; init; }
}
