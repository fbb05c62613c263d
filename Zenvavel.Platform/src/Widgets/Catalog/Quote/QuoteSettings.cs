/*
 * Defines the quote widget's editable settings, each pairing DataAnnotations validation with a
 * WidgetField entry that sets its editor kind and Order. GetCacheTags turns the optional speaker
 * image into a cache tag, which links a cached rendering to that media item.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Quote;

/// <summary>
/// Settings of the "quote" widget: a rich-text quotation, an optional
/// speaker (a name, a title, and an image), and how it is drawn.
/// </summary>
public sealed class QuoteSettings : IWidgetCacheTags
{
    /// <summary>
    /// Required rejects null, empty and whitespace-only text, so a quotation cannot be saved blank.
    /// The default supplies starter text.
    /// </summary>
    [Required]
    [Display(Name = "متن نقل‌قول")]
    [WidgetField(WidgetFieldKind.RichText, Order = 10, Rows = 4)]
    public string TextHtml { get; set; } = "متن نقل‌قول";

    [StringLength(200)]
    [Display(Name = "گوینده")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string? Author { get; set; }

    [StringLength(200)]
    [Display(Name = "توضیح گوینده")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string? Role { get; set; }

    [Display(Name = "تصویر گوینده")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 40)]
    public Guid? MediaId { get; set; }

    [RegularExpression("^(line|quote-mark|card|plain)$")]
    [Display(Name = "ظاهر")]
    [WidgetField(WidgetFieldKind.Select, Order = 50,
        Options = "line:خط کناری|quote-mark:نشان گیومه|card:کارتی|plain:ساده")]
    public string Variant { get; set; } = "line";

    [RegularExpression("^(start|center)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 60, Options = "start:راست|center:وسط")]
    public string Alignment { get; set; } = "start";

    [RegularExpression("^(md|lg|xl)$")]
    [Display(Name = "اندازهٔ متن")]
    [WidgetField(WidgetFieldKind.Select, Order = 70, Options = "md:متوسط|lg:بزرگ|xl:خیلی بزرگ")]
    public string Size { get; set; } = "lg";

    /// <summary>
    /// When MediaId is set, this returns one tag: media: followed by the Guid in its default
    /// hyphenated form. When MediaId is null, it returns an empty array.
    /// </summary>
    public IReadOnlyList<string> GetCacheTags()
        => MediaId is Guid id ? new[] { $"media:{id}" } : Array.Empty<string>();
}
