/*
 * Holds a video widget's editor settings and turns them into a playback address and a CSS ratio.
 * WidgetField attributes give each field an editor kind and order. BuildUrl first maps Source
 * through NormalizedSource. It then returns one of three things: the library reference, a direct
 * address filtered by WidgetUrlSafety.Normalize, or an id that passed IsSafeEmbedId placed into a
 * fixed service embed address. Ratio parses AspectRatio on its own.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Media.Player;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Video;

public sealed class VideoSettings
{
    /// <summary>
    /// Source decides which field BuildUrl reads: "media" reads MediaVideo, and every other value
    /// reads VideoId.
    /// </summary>
    [Display(Name = "منبع")]
    [WidgetField(WidgetFieldKind.Select, Order = 10,
        Options = "media:کتابخانهٔ رسانه|file:نشانی مستقیم|youtube:یوتیوب|vimeo:ویمئو|aparat:آپارات")]
    public string Source { get; set; } = "media";

    /// <summary>
    /// ویدیو از کتابخانهٔ رسانه — فایل یا مانیفست HLS/DASH.
    /// </summary>
    [Display(Name = "ویدیو از کتابخانهٔ رسانه", Description = "فایل‌های ویدیویی و مانیفست‌های HLS/DASH کتابخانه.")]
    [WidgetField(WidgetFieldKind.File, Order = 20, Source = "platform.media.video")]
    public string? MediaVideo { get; set; }

    /// <summary>
    /// Holds either a direct file address or an external service id. An id longer than 64
    /// characters still fails IsSafeEmbedId, even though 2048 is allowed here.
    /// </summary>
    [StringLength(2048)]
    [Display(Name = "شناسهٔ ویدیو یا نشانی فایل")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string VideoId { get; set; } = string.Empty;

    [Display(Name = "تصویر پوستر", Description = "خالی یعنی قاب اول ویدیو.")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 40)]
    public Guid? Poster { get; set; }

    [StringLength(200)]
    [Display(Name = "عنوان روی پلیر")]
    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    public string? Title { get; set; }

    /// <summary>
    /// Stored keys use x as the separator so Ratio can split them. "inherit" contains no x, so
    /// Ratio returns null for it.
    /// </summary>
    [Display(Name = "نسبت تصویر")]
    [WidgetField(WidgetFieldKind.Select, Order = 60, Options = "inherit:از تنظیمات سایت|16x9:عریض ۱۶:۹|4x3:کلاسیک ۴:۳|1x1:مربع ۱:۱|9x16:عمودی ۹:۱۶|21x9:سینمایی ۲۱:۹")]
    public string AspectRatio { get; set; } = "16x9";

    [Display(Name = "پخش خودکار", Description = "مرورگرها پخش خودکارِ باصدا را مسدود می‌کنند؛ پلیر خودکار به بی‌صدا برمی‌گردد.")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool Autoplay { get; set; }

    [Display(Name = "شروع بی‌صدا")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 80)]
    public bool Muted { get; set; }

    [Display(Name = "پخش حلقه‌ای")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 90)]
    public bool Loop { get; set; }

    /// <summary>
    /// Only the YouTube address reads this, writing it as controls=1 or controls=0.
    /// </summary>
    [Display(Name = "نمایش کنترل‌های سرویس بیرونی")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 100)]
    public bool Controls { get; set; } = true;

    /// <summary>
    /// منبع را به یکی از مقدارهای شناخته‌شده می‌برد؛ مقدار ناشناخته
    /// به «فایل» می‌افتد.
    /// </summary>
    public string NormalizedSource => Source switch
    {
        "youtube" or "vimeo" or "aparat" => Source,
        "media" => "media",
        _ => "file",
    };

    /// <summary>
    /// نشانی پخش. سرویس بیرونی فقط با شناسه‌ای که الگوی امن دارد —
    /// تا رشتهٔ دلخواه هرگز به نشانی راه نیابد. نشانی مستقیم از
    /// درگاه نشانی امن می‌گذرد.
    /// </summary>
    public string? BuildUrl()
    {
        // Library sources ignore VideoId entirely; a blank MediaVideo gives null.
        if (NormalizedSource == "media")
        {
            var stableVideo = MediaVideo?.Trim();
            return string.IsNullOrEmpty(stableVideo) ? null : WidgetUrlSafety.Normalize(stableVideo);
        }
        var videoId = VideoId?.Trim();
        // A blank id gives null for direct and external sources alike, before any check runs.
        if (string.IsNullOrEmpty(videoId)) return null;
        // Direct addresses go through the link filter, so a javascript: value returns null.
        if (NormalizedSource == "file") return WidgetUrlSafety.Normalize(videoId);
        // Every external id must match the strict id pattern. A value like "abc?x=1" fails because
        // ? is not allowed, and no address is built.
        if (!WidgetUrlSafety.IsSafeEmbedId(videoId)) return null;
        // For youtube with id abc_123, Controls true and Autoplay false, the query is
        // ?rel=0&controls=1. Autoplay true appends &autoplay=1&mute=1, and Vimeo likewise adds
        // muted=1, regardless of Muted. Aparat ignores Autoplay and Controls.
        return NormalizedSource switch
        {
            "youtube" => $"https://www.youtube-nocookie.com/embed/{videoId}?rel=0&controls={(Controls ? 1 : 0)}{(Autoplay ? "&autoplay=1&mute=1" : string.Empty)}",
            "vimeo" => "https://player.vimeo.com/video/" + videoId + (Autoplay ? "?autoplay=1&muted=1" : string.Empty),
            "aparat" => "https://www.aparat.com/video/video/embed/videohash/" + videoId + "/vt/frame",
            _ => null,
        };
    }

    /// <summary>قالبی که پلیر اشتراکی برای این نشانی به کار می‌برد.</summary>
    public string BuildFormat(string? url) => NormalizedSource is "youtube" or "vimeo" or "aparat"
        ? "embed"
        : VideoPlayerFormats.FromUrl(url);

    /// <summary>نسبت تصویر به بخش‌های CSS؛ «از تنظیمات سایت» یعنی هیچ.</summary>
    public string? Ratio()
    {
        // Splits at most once on x: "16x9" gives two parts, while "inherit" gives one part.
        var parts = AspectRatio?.Split('x', 2);
        // Non-numeric or non-positive sides give null, for example "0x9" or "axb".
        if (parts is null || parts.Length != 2 || !int.TryParse(parts[0], out var w) || !int.TryParse(parts[1], out var h) || w <= 0 || h <= 0)
        {
            return null;
        }
        // Rebuilt from the parsed integers, so "016x09" becomes "16:9".
        return $"{w}:{h}";
    }
}
