using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SoundCloud;

public sealed class SoundCloudSettings
{
    [Required]
    [StringLength(2048)]
    [Display(Name = "نشانی ترک ساندکلاد")]
    [WidgetField(WidgetFieldKind.Url, Order = 10)]
    public string TrackUrl { get; set; } = string.Empty;

    [Range(120, 600)]
    [Display(Name = "ارتفاع (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 20)]
    public int HeightPx { get; set; } = 166;

    [Display(Name = "پخش‌کنندهٔ بصری")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool Visual { get; set; }

    public string? BuildEmbedUrl()
    {
        // Only absolute https URLs whose host ends in "soundcloud.com" produce an embed; anything
        // else returns null so no player is built.
        if (!Uri.TryCreate(TrackUrl?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.Host.EndsWith("soundcloud.com", StringComparison.OrdinalIgnoreCase))
            return null;
        // The whole track URL is percent-escaped, so its own "?" and "&" cannot leak into the
        // player's query string.
        return "https://w.soundcloud.com/player/?url=" + Uri.EscapeDataString(uri.ToString()) + "&visual=" + (Visual ? "true" : "false");
    }
}
