using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Heading;

/// <summary>
/// تنظیمات سفارشی ابزارک عنوان (heading). همین کلاس به‌عنوان «شمای فرم مدیریت» استفاده می‌شود.
/// </summary>
public sealed class HeadingSettings
{
    /// <summary>
    /// Required plus length 500 applies to form validation; SplitHighlight still copes with a null
    /// Text.
    /// </summary>
    [Required]
    [StringLength(500)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Text { get; set; } = "عنوان جدید";

    [StringLength(200)]
    [Display(Name = "پیش‌عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 5)]
    public string? Eyebrow { get; set; }

    /// <summary>
    /// بخشی از <see cref="Text"/> که باید برجسته شود. اگر خالی باشد هیچ برجسته‌سازی اعمال نمی‌شود.
    /// </summary>
    [StringLength(200)]
    [Display(Name = "بخش برجسته از عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 15)]
    public string? Highlight { get; set; }

    /// <summary>
    /// نوع برجسته‌سازی.
    /// </summary>
    [RegularExpression("^(color|underline|marker|outline)$")]
    [Display(Name = "نوع برجسته‌سازی")]
    [WidgetField(WidgetFieldKind.Select, Order = 16,
        Options = "color:رنگی|underline:زیرخط قلم‌مویی|marker:هایلایت|outline:تورفته")]
    public string HighlightStyle { get; set; } = "color";

    [StringLength(400)]
    [Display(Name = "زیرعنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 18)]
    public string? Subtitle { get; set; }

    /// <summary>
    /// Level sets the semantic tag only; DisplaySize controls visual size independently.
    /// </summary>
    [RegularExpression("^h[1-6]$")]
    [Display(Name = "سطح عنوان")]
    [WidgetField(WidgetFieldKind.Select, Order = 20,
        Options = "h1:H1|h2:H2|h3:H3|h4:H4|h5:H5|h6:H6")]
    public string Level { get; set; } = "h2";

    /// <summary>
    /// اندازهٔ نمایشی متن؛ مستقل از سطح معنایی (h1–h6).
    /// </summary>
    [RegularExpression("^(inherit|sm|md|lg|xl|display)$")]
    [Display(Name = "اندازهٔ نمایشی")]
    [WidgetField(WidgetFieldKind.Select, Order = 25,
        Options = "inherit:متناسب با سطح|sm:کوچک|md:متوسط|lg:بزرگ|xl:خیلی بزرگ|display:نمایشی")]
    public string DisplaySize { get; set; } = "inherit";

    /// <summary>
    /// start and end follow the text direction, so in a right-to-left page start is the right side,
    /// as the option labels show.
    /// </summary>
    [RegularExpression("^(start|center|end)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 30,
        Options = "start:راست|center:وسط|end:چپ")]
    public string Alignment { get; set; } = "start";

    /// <summary>
    /// خط تزیینی زیر عنوان؛ فقط یک تزیین محدود و قابل پیش‌بینی (نه محتوای آزاد چند ردیفه).
    /// </summary>
    [RegularExpression("^(none|underline|bar-start|bar-center)$")]
    [Display(Name = "خط تزیینی زیر عنوان")]
    [WidgetField(WidgetFieldKind.Select, Order = 35,
        Options = "none:بدون خط|underline:زیرخط کامل|bar-start:خط کوتاه راست|bar-center:خط کوتاه وسط")]
    public string Decoration { get; set; } = "none";

    [StringLength(2048)]
    [Display(Name = "پیوند (اختیاری)")]
    [WidgetField(WidgetFieldKind.Url, Order = 40)]
    public string? Url { get; set; }

    /// <summary>
    /// Splits <see cref="Text"/> into (before, highlighted, after) around the first occurrence of
    /// <see cref="Highlight"/>. If <see cref="Highlight"/> is empty or not found, returns
    /// (Text, null, empty).
    /// </summary>
    public (string Before, string? Highlighted, string After) SplitHighlight()
    {
        // A null Text is treated as empty so the split never throws.
        var text = Text ?? string.Empty;
        // Surrounding spaces in Highlight are ignored when matching; a value of only spaces means
        // no highlight.
        var highlight = Highlight?.Trim();
        if (string.IsNullOrEmpty(highlight))
        {
            return (text, null, string.Empty);
        }

        // Ordinal, case-sensitive match on the first occurrence only. Example: Text "Fast and
        // fast", Highlight "fast" gives ("Fast and ", "fast", "").
        var index = text.IndexOf(highlight, StringComparison.Ordinal);
        // A Highlight not found in Text is ignored silently rather than rejected, so editing Text
        // never invalidates the settings.
        if (index < 0)
        {
            return (text, null, string.Empty);
        }

        // The three parts always concatenate back to Text exactly.
        return (
            text[..index],
            text.Substring(index, highlight.Length),
            text[(index + highlight.Length)..]);
    }
}
