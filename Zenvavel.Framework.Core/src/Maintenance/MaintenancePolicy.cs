using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Maintenance;

/// <summary>
/// The maintenance switch as the request gate reads it: the mode, its optional window, the page
/// shown to visitors, and who may still pass.
/// </summary>
public sealed record MaintenancePolicy
{
    /// <summary>A policy that never holds the site.</summary>
    public static MaintenancePolicy Disabled { get; } = new();

    public MaintenanceMode Mode { get; init; }

    /// <summary>When the mode starts to hold (UTC); null holds from the moment it is switched on.</summary>
    public DateTime? StartsAtUtc { get; init; }

    /// <summary>When the mode stops holding (UTC); null holds until it is switched off.</summary>
    public DateTime? EndsAtUtc { get; init; }

    public string? Title { get; init; }

    public string? Headline { get; init; }

    public string? MessageHtml { get; init; }

    public string? LogoUrl { get; init; }

    public string? BackgroundImageUrl { get; init; }

    public bool ShowCountdown { get; init; }

    public string? ContactEmail { get; init; }

    public string? ContactPhone { get; init; }

    public IReadOnlyList<MaintenanceLink> Links { get; init; } = [];

    public string? CustomCss { get; init; }

    public string? FooterNote { get; init; }

    public int RetryAfterSeconds { get; init; } = 3600;

    public IReadOnlyList<string> AllowedIps { get; init; } = [];

    public IReadOnlyList<string> AllowedPaths { get; init; } = [];

    public IReadOnlyList<string> AllowedUserNames { get; init; } = [];

    public IReadOnlyList<string> AllowedRoles { get; init; } = [];

    public IReadOnlyList<string> AllowedUserAgents { get; init; } = [];

    /// <summary>Users holding the bypass permission may pass.</summary>
    public bool AllowBypassPermission { get; init; } = true;

    /// <summary>The preview-link token; null when the link is off.</summary>
    public string? BypassToken { get; init; }

    public string BypassQueryKey { get; init; } = "preview";

    /// <summary>Whether the switch is on at all; an unconfigured policy never holds the site.</summary>
    public bool IsConfigured => Mode != MaintenanceMode.Off;

    /// <summary>Whether the mode holds at <paramref name="utcNow"/>: switched on, started, and not yet ended.</summary>
    public bool IsHoldingAt(DateTime utcNow)
        => Mode != MaintenanceMode.Off
            && (StartsAtUtc is not { } start || utcNow >= start)
            && (EndsAtUtc is not { } end || utcNow < end);

    /// <summary>The mode in force at <paramref name="utcNow"/>: <see cref="Mode"/> inside the window, otherwise Off.</summary>
    public MaintenanceMode EffectiveModeAt(DateTime utcNow) => IsHoldingAt(utcNow) ? Mode : MaintenanceMode.Off;
}
