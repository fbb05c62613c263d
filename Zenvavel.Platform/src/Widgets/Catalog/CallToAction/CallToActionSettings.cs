/*
 * Holds the editable values of the call-to-action widget. These cover a heading with an optional
 * eyebrow and rich text, up to two buttons, and an optional background image with an overlay
 * strength. Layout, alignment and tone are limited by anchored patterns whose keys match their
 * Options lists. Through IWidgetCacheTags it reports the media item its output depends on, and
 * MediaId is the only source of a tag.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.CallToAction;

/// <summary>
///     فراخوان اقدام (CTA): نوار/کادر پیشنهاد همراه با یک یا دو دکمه و
///     اختیاری تصویر پس‌زمینه با پوشش قابل تنظیم.
/// </summary>
public sealed class CallToActionSettings : IWidgetCacheTags
{
    [StringLength(160)]
    [Display(Name = "پیش‌عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string? Eyebrow { get; set; }

    /// <summary>
    /// Title is the only Required field here, so blank or whitespace-only input fails. The default
    /// keeps a new widget valid.
    /// </summary>
    [Required, StringLength(300)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Title { get; set; } = "عنوان فراخوان";

    [RegularExpression("^h[1-6]$")]
    [Display(Name = "سطح عنوان")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "h1:H1|h2:H2|h3:H3|h4:H4|h5:H5|h6:H6")]
    public string TitleLevel { get; set; } = "h2";

    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.RichText, Order = 40, Rows = 3)]
    public string? TextHtml { get; set; }

    /// <summary>
    /// PrimaryText has a length limit but no Required rule, so it may be cleared. PrimaryUrl and
    /// the second button's fields are nullable and equally optional.
    /// </summary>
    [StringLength(120)]
    [Display(Name = "متن دکمهٔ اصلی")]
    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    public string PrimaryText { get; set; } = "شروع کنید";

    [StringLength(2048)]
    [Display(Name = "پیوند دکمهٔ اصلی")]
    [WidgetField(WidgetFieldKind.Url, Order = 60)]
    public string? PrimaryUrl { get; set; }

    [StringLength(120)]
    [Display(Name = "متن دکمهٔ دوم")]
    [WidgetField(WidgetFieldKind.Text, Order = 70)]
    public string? SecondaryText { get; set; }

    [StringLength(2048)]
    [Display(Name = "پیوند دکمهٔ دوم")]
    [WidgetField(WidgetFieldKind.Url, Order = 80)]
    public string? SecondaryUrl { get; set; }

    [Display(Name = "تصویر پس‌زمینه")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 90)]
    public Guid? MediaId { get; set; }

    /// <summary>
    /// Range is inclusive, so 0 and 100 both pass, and 55 is the starting value.
    /// </summary>
    [Range(0, 100)]
    [Display(Name = "شدت پوشش روی تصویر (٪)")]
    [WidgetField(WidgetFieldKind.Number, Order = 100)]
    public int OverlayStrength { get; set; } = 55;

    [RegularExpression("^(banner|boxed|split)$")]
    [Display(Name = "چیدمان")]
    [WidgetField(WidgetFieldKind.Select, Order = 110,
        Options = "banner:نواری|boxed:کادردار|split:متن و دکمه کنار هم")]
    public string Layout { get; set; } = "banner";

    [RegularExpression("^(start|center|end)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 120, Options = "start:راست|center:وسط|end:چپ")]
    public string Alignment { get; set; } = "center";

    [RegularExpression("^(primary|secondary|accent|dark|surface|none)$")]
    [Display(Name = "زمینه")]
    [WidgetField(WidgetFieldKind.Select, Order = 130,
        Options = "primary:رنگ اصلی|secondary:رنگ دوم|accent:رنگ تأکید|dark:تیره|surface:ملایم|none:بدون زمینه")]
    public string Tone { get; set; } = "primary";

    /// <summary>
    /// Returns one tag, media: followed by the GUID in its default hyphenated text, when an image
    /// is chosen. Returns an empty list when MediaId is null.
    /// </summary>
    public IReadOnlyList<string> GetCacheTags()
        => MediaId is { } id ? [$"media:{id}"] : [];
}
