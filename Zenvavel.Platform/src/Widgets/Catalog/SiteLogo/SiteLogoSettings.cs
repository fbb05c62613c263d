/*
 * Defines the site logo widget's editable settings, covering the image, the names, the layout and
 * the size. GetCacheTags ties a cached rendering to the chosen media item and returns no tags when
 * no image is picked.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SiteLogo;

/// <summary>
/// Settings of the "site logo and name" widget.
/// </summary>
public sealed class SiteLogoSettings : IWidgetCacheTags
{
    /// <summary>
    /// An image chosen from the media library.
    /// </summary>
    [Display(Name = "تصویر نشان")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 10)]
    public Guid? MediaId { get; set; }

    [StringLength(200)]
    [Display(Name = "نام سایت")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Title { get; set; } = "نام سایت";

    [StringLength(200)]
    [Display(Name = "خط دوم (مثلاً نام لاتین)")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string? Subtitle { get; set; }

    /// <summary>
    /// The anchored pattern accepts only the keys listed in Options. RegularExpression still lets a
    /// null or empty value pass.
    /// </summary>
    [RegularExpression("^(auto|rtl|ltr)$")]
    [Display(Name = "جهت خط دوم")]
    [WidgetField(WidgetFieldKind.Select, Order = 40,
        Options = "auto:خودکار|rtl:راست‌به‌چپ|ltr:چپ‌به‌راست")]
    public string SubtitleDirection { get; set; } = "auto";

    [StringLength(2048)]
    [Display(Name = "پیوند")]
    [WidgetField(WidgetFieldKind.Url, Order = 50)]
    public string Url { get; set; } = "/";

    [RegularExpression("^(inline|stacked|mark-only|text-only)$")]
    [Display(Name = "چیدمان")]
    [WidgetField(WidgetFieldKind.Select, Order = 60,
        Options = "inline:نشان کنار نام|stacked:نشان بالای نام|mark-only:فقط نشان|text-only:فقط نام")]
    public string Layout { get; set; } = "inline";

    /// <summary>
    /// The bounds are inclusive, so 16 and 200 pass and 15 fails. The default is 44.
    /// </summary>
    [Range(16, 200)]
    [Display(Name = "ارتفاع نشان (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 70)]
    public int MarkHeight { get; set; } = 44;

    [StringLength(300)]
    [Display(Name = "متن جایگزین تصویر")]
    [WidgetField(WidgetFieldKind.Text, Order = 80)]
    public string? AltText { get; set; }

    /// <summary>
    /// With MediaId set, this returns a single media: tag built from the Guid's default string.
    /// With MediaId null, it returns the shared empty array.
    /// </summary>
    public IReadOnlyList<string> GetCacheTags()
        => MediaId is Guid id ? new[] { $"media:{id}" } : Array.Empty<string>();
}
