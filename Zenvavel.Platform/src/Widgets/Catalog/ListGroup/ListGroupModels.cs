/*
 * Defines the list group widget's settings: ListGroupSettings holds a repeater of ListGroupRow
 * items plus options for the leading block, look, density, numbering, arrow and a footer link.
 * Each row carries text, an optional badge with a tone, a leading value and caption, an icon and a
 * link. Option strings are restricted by regular expressions to the keys listed in each Select's
 * Options, and lengths are capped by StringLength.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.ListGroup;

/// <summary>
/// One row of the list; only Title is required, and every other field may be left empty.
/// </summary>
public sealed class ListGroupRow
{
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    [Required]
    [StringLength(400)]
    [Display(Name = "عنوان")]
    public string Title { get; set; } = string.Empty;

    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    [StringLength(400)]
    [Display(Name = "توضیح کوتاه")]
    public string? Description { get; set; }

    /// <summary>
    /// Declared before Badge yet given Order 40 against Badge's 30; any value outside the eight
    /// listed tones fails validation.
    /// </summary>
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "primary:اصلی|secondary:دوم|accent:تأکید|neutral:خنثی|success:سبز|warning:نارنجی|danger:قرمز|info:آبی")]
    [RegularExpression("^(primary|secondary|accent|neutral|success|warning|danger|info)$")]
    [Display(Name = "رنگ برچسب")]
    public string BadgeTone { get; set; } = "neutral";

    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    [StringLength(120)]
    [Display(Name = "برچسب")]
    public string? Badge { get; set; }

    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    [StringLength(80)]
    [Display(Name = "تاریخ یا متن کناری")]
    public string? Meta { get; set; }

    /// <summary>
    /// Kept as a string capped at 12 characters, so text such as 12k is accepted as well as plain
    /// digits.
    /// </summary>
    [WidgetField(WidgetFieldKind.Text, Order = 60)]
    [StringLength(12)]
    [Display(Name = "عدد بلوک کناری")]
    public string? LeadingValue { get; set; }

    [WidgetField(WidgetFieldKind.Text, Order = 70)]
    [StringLength(40)]
    [Display(Name = "زیرنویس بلوک کناری")]
    public string? LeadingCaption { get; set; }

    [WidgetField(WidgetFieldKind.Icon, Order = 80)]
    [StringLength(64)]
    [Display(Name = "آیکون")]
    public string? Icon { get; set; }

    [WidgetField(WidgetFieldKind.Url, Order = 90)]
    [StringLength(2048)]
    [Display(Name = "پیوند")]
    public string? Url { get; set; }

    [WidgetField(WidgetFieldKind.Boolean, Order = 100)]
    [Display(Name = "بازشدن در تب جدید")]
    public bool NewTab { get; set; }
}

public sealed class ListGroupSettings
{
    /// <summary>
    /// Starts as an empty list; MaxItems is 60, and ItemTitleField names the ListGroupRow.Title
    /// property.
    /// </summary>
    [WidgetField(WidgetFieldKind.Repeater, Order = 10, ItemLabel = "ردیف", AddLabel = "افزودن ردیف", ItemTitleField = "Title", MaxItems = 60)]
    [Display(Name = "ردیف‌ها")]
    public List<ListGroupRow> Rows { get; set; } = [];

    /// <summary>
    /// Defaults to badge; none, leading and icon are the only other accepted values.
    /// </summary>
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "none:هیچ‌کدام|badge:برچسب|leading:بلوک عدد و زیرنویس|icon:آیکون")]
    [RegularExpression("^(none|badge|leading|icon)$")]
    [Display(Name = "بلوک ابتدای ردیف")]
    public string Leading { get; set; } = "badge";

    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "plain:ساده|bordered:کادردار|separated:با خط جداکننده|cards:کارتی")]
    [RegularExpression("^(plain|bordered|separated|cards)$")]
    [Display(Name = "ظاهر")]
    public string Variant { get; set; } = "separated";

    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "sm:فشرده|md:متوسط|lg:باز")]
    [RegularExpression("^(sm|md|lg)$")]
    [Display(Name = "فشردگی")]
    public string Density { get; set; } = "md";

    /// <summary>
    /// Order 60 puts it after ShowArrow's 50, though it is declared first.
    /// </summary>
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)]
    [Display(Name = "شماره‌گذاری ردیف‌ها")]
    public bool Numbered { get; set; }

    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    [Display(Name = "نمایش فلش انتهای ردیف")]
    public bool ShowArrow { get; set; } = true;

    [WidgetField(WidgetFieldKind.Text, Order = 70)]
    [StringLength(120)]
    [Display(Name = "متن پیوند پایانی")]
    public string? FooterText { get; set; }

    [WidgetField(WidgetFieldKind.Url, Order = 80)]
    [StringLength(2048)]
    [Display(Name = "پیوند پایانی")]
    public string? FooterUrl { get; set; }
}
