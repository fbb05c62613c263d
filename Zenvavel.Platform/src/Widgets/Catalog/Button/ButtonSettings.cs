/*
 * Holds the values a page editor can set for the button widget. Each property carries
 * DataAnnotations rules that validate it, a display name used as its label, and a WidgetField
 * attribute. That attribute gives the editor field kind, an Order number and, for select fields,
 * pipe-separated value:label pairs. Every default passes its own rules, so a new instance is valid
 * before any edit.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Button;

public sealed class ButtonSettings
{
    /// <summary>
    /// Required rejects null, empty and whitespace-only text, so the default must stay non-blank.
    /// </summary>
    [Required, StringLength(200)]
    [Display(Name = "متن دکمه")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Text { get; set; } = "بیشتر بدانید";

    [Required, StringLength(2048)]
    [Display(Name = "پیوند")]
    [WidgetField(WidgetFieldKind.Url, Order = 20)]
    public string Url { get; set; } = "#";

    /// <summary>
    /// The pattern is anchored at both ends, so the whole value must equal one of the ten keys. The
    /// Options list holds exactly those same ten keys. A key added to one list but not the other
    /// either offers a choice that fails validation or accepts a value the select cannot show.
    /// </summary>
    [RegularExpression("^(primary|secondary|accent|neutral|success|danger|warning|info|light|dark)$")]
    [Display(Name = "رنگ")]
    [WidgetField(WidgetFieldKind.Select, Order = 30,
        Options = "primary:اصلی|secondary:دوم|accent:تأکید|neutral:خنثی|success:سبز|danger:قرمز|warning:نارنجی|info:آبی|light:روشن|dark:تیره")]
    public string Style { get; set; } = "primary";

    [RegularExpression("^(solid|soft|outline|ghost|link)$")]
    [Display(Name = "پرشدگی")]
    [WidgetField(WidgetFieldKind.Select, Order = 35,
        Options = "solid:توپر|soft:ملایم|outline:خطی|ghost:بدون زمینه|link:مثل پیوند")]
    public string Fill { get; set; } = "solid";

    [RegularExpression("^(xs|sm|md|lg|xl)$")]
    [Display(Name = "اندازه")]
    [WidgetField(WidgetFieldKind.Select, Order = 40,
        Options = "xs:خیلی کوچک|sm:کوچک|md:متوسط|lg:بزرگ|xl:خیلی بزرگ")]
    public string Size { get; set; } = "md";

    [RegularExpression("^(rounded|pill|square)$")]
    [Display(Name = "شکل")]
    [WidgetField(WidgetFieldKind.Select, Order = 45,
        Options = "rounded:گوشه‌گرد|pill:کپسولی|square:گوشه‌تیز")]
    public string Shape { get; set; } = "rounded";

    [RegularExpression("^(start|center|end|stretch)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 50,
        Options = "start:راست|center:وسط|end:چپ|stretch:تمام‌عرض")]
    public string Alignment { get; set; } = "start";

    /// <summary>
    /// Nullable and length-limited only, so leaving the icon empty passes validation.
    /// </summary>
    [StringLength(64)]
    [Display(Name = "آیکون (کلاس)")]
    [WidgetField(WidgetFieldKind.Icon, Order = 60)]
    public string? Icon { get; set; }

    [RegularExpression("^(start|end)$")]
    [Display(Name = "جای آیکون")]
    [WidgetField(WidgetFieldKind.Select, Order = 65, Options = "start:ابتدای متن|end:انتهای متن")]
    public string IconPosition { get; set; } = "start";

    [Display(Name = "بازشدن در تب جدید")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool NewTab { get; set; }

    [StringLength(200)]
    [Display(Name = "برچسب دسترس‌پذیری (اگر متن گویا نیست)")]
    [WidgetField(WidgetFieldKind.Text, Order = 80)]
    public string? AriaLabel { get; set; }
}
