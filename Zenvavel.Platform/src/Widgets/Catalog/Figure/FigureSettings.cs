/*
 * Describes the editable settings of the figure widget and also serves as its admin form schema.
 * Each property pairs DataAnnotations limits with a WidgetField attribute whose Order sets its
 * place in the form. Each select field lists its allowed keys twice, once in Options and once in
 * an anchored regex, and the two lists must match. GetCacheTags links cached output to the chosen
 * media item.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Figure;

/// <summary>
/// تنظیمات سفارشی ابزارک تصویر محتوا (فیگور). همین کلاس به‌عنوان «شمای فرم مدیریت» استفاده می‌شود.
/// </summary>
public sealed partial class FigureSettings : IWidgetCacheTags
{
    [StringLength(300)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string? Title { get; set; }

    /// <summary>
    /// The anchored pattern accepts only h2 to h6, so h1 is rejected. DataAnnotations regex checks
    /// let null or empty values pass.
    /// </summary>
    [RegularExpression("^h[2-6]$")]
    [Display(Name = "سطح عنوان")]
    [WidgetField(WidgetFieldKind.Select, Order = 40,
        Options = "h2:H2|h3:H3|h4:H4|h5:H5|h6:H6")]
    public string TitleLevel { get; set; } = "h3";

    [StringLength(64)]
    [Display(Name = "برچسب گوشه (مثلاً سال)")]
    [WidgetField(WidgetFieldKind.Text, Order = 60)]
    public string? Badge { get; set; }

    [RegularExpression("^(top-start|top-end|bottom-start|bottom-end)$")]
    [Display(Name = "جای برچسب")]
    [WidgetField(WidgetFieldKind.Select, Order = 70,
        Options = "top-start:بالا-راست|top-end:بالا-چپ|bottom-start:پایین-راست|bottom-end:پایین-چپ")]
    public string BadgePosition { get; set; } = "top-start";

    [RegularExpression("^(below|overlay|hover)$")]
    [Display(Name = "جای متن")]
    [WidgetField(WidgetFieldKind.Select, Order = 80,
        Options = "below:زیر تصویر|overlay:روی تصویر|hover:روی تصویر هنگام اشاره")]
    public string CaptionPlacement { get; set; } = "below";

    [RegularExpression("^(auto|1|4x3|3x2|16x9|3x4|1x2)$")]
    [Display(Name = "نسبت ابعاد")]
    [WidgetField(WidgetFieldKind.Select, Order = 90,
        Options = "auto:اصلی|1:مربع|4x3:۴:۳|3x2:۳:۲|16x9:۱۶:۹|3x4:۳:۴|1x2:بلند")]
    public string Ratio { get; set; } = "4x3";

    [RegularExpression("^(none|zoom|lift|grayscale)$")]
    [Display(Name = "واکنش هنگام اشاره")]
    [WidgetField(WidgetFieldKind.Select, Order = 100,
        Options = "none:بدون واکنش|zoom:بزرگ‌نمایی آرام|lift:بالا آمدن|grayscale:رنگی‌شدن از سیاه‌وسفید")]
    public string HoverEffect { get; set; } = "zoom";

    [Range(0, 40)]
    [Display(Name = "گردی گوشه (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 110)]
    public int Radius { get; set; } = 12;

    public IReadOnlyList<string> GetCacheTags()
    {
        // Yields a single tag such as media:{guid} when MediaId has a value and an empty list when
        // it is null, so a figure without an image carries no media tag.
        return MediaId is { } id ? [$"media:{id}"] : [];
    }
}
