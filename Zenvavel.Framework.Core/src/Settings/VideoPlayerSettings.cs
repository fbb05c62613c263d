/*
 * Holds the site-wide player defaults, which a site gets until it saves its own values. Each
 * property is constrained by a data annotation: a pattern for the theme, preload and colours, a
 * range for numbers, and a length cap for free text. The annotations take effect only where
 * validation runs against this object; the property setters accept anything. The groups cover
 * look, playback, live behaviour, which controls show, the brand badge and the watermark.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>The site-wide defaults of the video player; embeds may override some of them.</summary>
public sealed class VideoPlayerSettings : ISettings
{
    public static string SettingsKey => "platform.video-player";

    /// <summary>The player speaks the site's language (Persian or English) instead of always English.</summary>
    public bool PersianPlayerUi { get; set; } = true;

    /// <summary><c>auto</c>, <c>dark</c> or <c>light</c>.</summary>
    [RegularExpression("^(auto|dark|light)$")]
    public string PlayerTheme { get; set; } = "auto";

    /// <summary>
    /// A null or empty value passes this attribute, so the accent can be left unset; any other
    /// value must be #rgb or #rrggbb, such as #0af or #00aaff.
    /// </summary>
    [RegularExpression("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    public string? AccentColor { get; set; }

    /// <summary>
    /// Zero is allowed and gives square corners.
    /// </summary>
    [Range(0, 48)]
    public int PlayerCornerRadius { get; set; } = 12;

    /// <summary>
    /// Only the length is checked, so the "16:9" shape itself is not enforced.
    /// </summary>
    [StringLength(16)]
    public string DefaultAspectRatio { get; set; } = "16:9";

    public bool Autoplay { get; set; }

    public bool StartMuted { get; set; }

    public bool Loop { get; set; }

    /// <summary><c>none</c>, <c>metadata</c> or <c>auto</c>.</summary>
    [RegularExpression("^(none|metadata|auto)$")]
    public string Preload { get; set; } = "metadata";

    /// <summary>Comma-separated speeds; blank uses the built-in list.</summary>
    [StringLength(100)]
    public string? PlaybackRates { get; set; }

    /// <summary>
    /// The distance of one seek step, from 1 to 60 seconds.
    /// </summary>
    [Range(1, 60)]
    public int SeekStepSeconds { get; set; } = 10;

    public bool EnableKeyboardShortcuts { get; set; } = true;

    public bool EnableTouchGestures { get; set; } = true;

    public bool EnablePictureInPicture { get; set; } = true;

    public bool ShowDownloadButton { get; set; }

    /// <summary>The browser's context menu is replaced: by the player's own when <see cref="PlayerContextMenu"/>, else blocked.</summary>
    public bool DisableContextMenu { get; set; }

    /// <summary>
    /// Only matters while DisableContextMenu is true; false then blocks the menu outright.
    /// </summary>
    public bool PlayerContextMenu { get; set; } = true;

    public bool AmbientLight { get; set; }

    public bool ShowTitleOverlay { get; set; } = true;

    public bool RememberPlaybackPosition { get; set; } = true;

    [Range(0, 3600)]
    public int ResumeThresholdSeconds { get; set; } = 10;

    /// <summary>
    /// How far behind the live edge playback may fall, from 1 to 120 seconds.
    /// </summary>
    [Range(1, 120)]
    public int LiveEdgeToleranceSeconds { get; set; } = 10;

    /// <summary>
    /// Zero is within range.
    /// </summary>
    [Range(0, 100)]
    public int LiveReconnectMaxAttempts { get; set; } = 5;

    public bool LowLatencyLive { get; set; }

    public bool AllowLiveDvr { get; set; } = true;

    public bool ShowControlBar { get; set; } = true;

    public bool ShowPlayButton { get; set; } = true;

    public bool ShowBigPlayButton { get; set; } = true;

    public bool ShowTimeline { get; set; } = true;

    public bool ShowSeekButtons { get; set; } = true;

    public bool ShowTimeDisplay { get; set; } = true;

    public bool ShowVolumeControl { get; set; } = true;

    public bool ShowCaptionsButton { get; set; } = true;

    public bool ShowSettingsButton { get; set; } = true;

    public bool ShowSpeedMenu { get; set; } = true;

    public bool ShowQualityMenu { get; set; } = true;

    public bool ShowFitMenu { get; set; } = true;

    public bool ShowAmbientToggle { get; set; }

    public bool ShowStatsPanel { get; set; }

    public bool ShowShortcutsHelp { get; set; } = true;

    public bool ShowFullscreenButton { get; set; } = true;

    public bool ShowLiveBadge { get; set; } = true;

    /// <summary>The badge shows only when <see cref="BrandUrl"/> is set.</summary>
    public bool ShowBrandBadge { get; set; }

    [StringLength(60)]
    public string? BrandName { get; set; }

    /// <summary>
    /// Only the length is capped; the URL's format is not checked.
    /// </summary>
    [StringLength(500)]
    public string? BrandUrl { get; set; }

    [StringLength(500)]
    public string? BrandLogoUrl { get; set; }

    /// <summary>
    /// Any name up to 20 characters passes; the position is not matched against a list.
    /// </summary>
    [StringLength(20)]
    public string BrandPosition { get; set; } = "top-right";

    public bool EnableWatermark { get; set; }

    /// <summary>Placeholders: {user}, {userid}, {site}, {date}, {time}, {ip}, {email}, {mobile}.</summary>
    [StringLength(200)]
    public string? WatermarkText { get; set; }

    [StringLength(500)]
    public string? WatermarkImageUrl { get; set; }

    [StringLength(20)]
    public string WatermarkPosition { get; set; } = "bottom-right";

    /// <summary>
    /// Opacity below 0.05 is rejected; the default of 0.35 is partly transparent.
    /// </summary>
    [Range(0.05, 1)]
    public double WatermarkOpacity { get; set; } = 0.35;

    [Range(1, 100)]
    public int WatermarkScalePercent { get; set; } = 15;

    /// <summary>
    /// From 0 to 50 percent, so zero places the mark at the very edge.
    /// </summary>
    [Range(0, 50)]
    public int WatermarkMarginPercent { get; set; } = 3;

    /// <summary>
    /// Negative and positive values are both allowed, from -180 to 180.
    /// </summary>
    [Range(-180, 180)]
    public int WatermarkRotation { get; set; }

    /// <summary>Zero keeps the watermark in place.</summary>
    [Range(0, 3600)]
    public int WatermarkMoveIntervalSeconds { get; set; }

    /// <summary>
    /// Font size from 8 to 72, default 14.
    /// </summary>
    [Range(8, 72)]
    public int WatermarkFontSize { get; set; } = 14;

    /// <summary>
    /// Unlike AccentColor, this cannot be null and defaults to white.
    /// </summary>
    [RegularExpression("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    public string WatermarkColor { get; set; } = "#ffffff";
}
