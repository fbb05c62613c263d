using System.Linq;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>Explicit effect values copied from a versioned block view model.</summary>
public sealed record PageBuilderEffectRenderModel
(
    string? Entrance,
    int? Duration,
    int? Delay,
    string? Easing,
    bool? Once,
    int? Threshold,
    string? Hover,
    int? HoverStrength,
    bool? Parallax,
    double? ParallaxSpeed,
    bool? DisableMobile)
{
    /// <summary>Stable serialized parallax speed for CSS custom properties.</summary>
    public string? ParallaxSpeedValue =>
        ParallaxSpeed?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Empty effect sentinel keeps unresolved blocks on the site defaults.</summary>
    public static PageBuilderEffectRenderModel Empty { get; } = new(
        Entrance: null,
        Duration: null,
        Delay: null,
        Easing: null,
        Once: null,
        Threshold: null,
        Hover: null,
        HoverStrength: null,
        Parallax: null,
        ParallaxSpeed: null,
        DisableMobile: null);
}
