/*
 * Holds the editable values of the card widget: image or icon with alt text and placement,
 * heading, eyebrow, body, info line, link options and appearance choices. The Order numbers do not
 * follow declaration order; MediaId is 10 and Title is 40, so media fields come first by Order. It
 * reports the chosen image as a cache tag, as the call-to-action settings do.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Card;

public sealed class CardSettings : IWidgetCacheTags
{
    /// <summary>
    /// Title is the only Required field, so blank text fails validation.
    /// </summary>
    [Required, StringLength(300)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 40)]
    public string Title { get; set; } = "عنوان کارت";

    /// <summary>
    /// Unlike the call-to-action heading, h1 is neither offered nor accepted here; the pattern
    /// allows only h2 to h6.
    /// </summary>
    [RegularExpression("^h[2-6]$")]
    [Display(Name = "سطح عنوان")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "h2:H2|h3:H3|h4:H4|h5:H5|h6:H6")]
    public string TitleLevel { get; set; } = "h3";

    /// <summary>
    /// Nullable, so a new card has no image, and the view component looks up an asset only when
    /// this has a value.
    /// </summary>
    [Display(Name = "تصویر")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 10)]
    public Guid? MediaId { get; set; }

    [StringLength(300)]
    [Display(Name = "متن جایگزین تصویر")]
    [WidgetField(WidgetFieldKind.Text, Order = 15)]
    public string? AltText { get; set; }

    [StringLength(64)]
    [Display(Name = "آیکون (به‌جای تصویر یا کنار آن)")]
    [WidgetField(WidgetFieldKind.Icon, Order = 20)]
    public string? Icon { get; set; }

    /// <summary>
    /// MediaPosition and MediaId are validated independently. The pattern accepts none with an
    /// image chosen, and top with no image chosen.
    /// </summary>
    [RegularExpression("^(top|start|end|none|background)$")]
    [Display(Name = "جای تصویر")]
    [WidgetField(WidgetFieldKind.Select, Order = 120,
        Options = "top:بالا|start:راست|end:چپ|none:بدون تصویر|background:پس‌زمینهٔ کارت")]
    public string MediaPosition { get; set; } = "top";

    /// <summary>
    /// Keys take the form width x height, for example the default 4x3. auto and 1 are the only keys
    /// without an x.
    /// </summary>
    [RegularExpression("^(auto|1|4x3|3x2|16x9|3x4|1x2)$")]
    [Display(Name = "نسبت تصویر")]
    [WidgetField(WidgetFieldKind.Select, Order = 130,
        Options = "auto:اصلی|1:مربع|4x3:۴:۳|3x2:۳:۲|16x9:۱۶:۹|3x4:۳:۴|1x2:بلند")]
    public string MediaRatio { get; set; } = "4x3";

    [StringLength(160)]
    [Display(Name = "پیش‌عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string? Eyebrow { get; set; }

    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.RichText, Order = 60, Rows = 4)]
    public string? TextHtml { get; set; }

    [StringLength(200)]
    [Display(Name = "خط اطلاعات (مثلاً دسته · تاریخ)")]
    [WidgetField(WidgetFieldKind.Text, Order = 70)]
    public string? Meta { get; set; }

    [StringLength(2048)]
    [Display(Name = "پیوند")]
    [WidgetField(WidgetFieldKind.Url, Order = 90)]
    public string? Url { get; set; }

    [Display(Name = "بازشدن در تب جدید")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 100)]
    public bool NewTab { get; set; }

    [StringLength(120)]
    [Display(Name = "متن پیوند پایانی")]
    [WidgetField(WidgetFieldKind.Text, Order = 80)]
    public string? LinkText { get; set; }

    [Display(Name = "کل کارت کلیک‌پذیر باشد")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 110)]
    public bool StretchLink { get; set; } = true;

    [RegularExpression("^(plain|bordered|elevated|filled)$")]
    [Display(Name = "ظاهر کادر")]
    [WidgetField(WidgetFieldKind.Select, Order = 140,
        Options = "plain:بدون کادر|bordered:کادردار|elevated:سایه‌دار|filled:زمینه‌دار")]
    public string Variant { get; set; } = "bordered";

    [RegularExpression("^(none|lift|glow|border)$")]
    [Display(Name = "واکنش هنگام اشاره")]
    [WidgetField(WidgetFieldKind.Select, Order = 150,
        Options = "none:بدون واکنش|lift:بالا آمدن|glow:درخشش سایه|border:پررنگ‌شدن کادر")]
    public string HoverEffect { get; set; } = "lift";

    [RegularExpression("^(start|center)$")]
    [Display(Name = "تراز محتوا")]
    [WidgetField(WidgetFieldKind.Select, Order = 160, Options = "start:راست|center:وسط")]
    public string Alignment { get; set; } = "start";

    /// <summary>
    /// Range keeps the value between 0 and 6 inclusive, and as a non-nullable int it starts at 0.
    /// </summary>
    [Display(Name = "محدودکردن متن به چند خط (۰ = بدون محدودیت)")]
    [Range(0, 6)]
    [WidgetField(WidgetFieldKind.Number, Order = 170)]
    public int ClampLines { get; set; }

    /// <summary>
    /// Follows the same rule as the call-to-action settings: one media tag when MediaId is set, and
    /// an empty list when it is null.
    /// </summary>
    public IReadOnlyList<string> GetCacheTags()
        => MediaId is { } id ? [$"media:{id}"] : [];
}
