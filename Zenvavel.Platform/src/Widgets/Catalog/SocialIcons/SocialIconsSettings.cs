/*
 * Defines the social icons widget's settings. A repeater list of SocialIconItem entries shares one
 * set of shape, style, size, alignment and spacing choices. Each choice is validated by
 * DataAnnotations and placed in the editor by its WidgetField Order.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SocialIcons;

/// <summary>
/// Settings of the "social icons" widget.
/// </summary>
public sealed class SocialIconsSettings
{
    /// <summary>
    /// Starts as an empty list. The repeater caps it at 20 items and titles each item by its Label
    /// property.
    /// </summary>
    [Display(Name = "شبکه‌ها")]
    [WidgetField(WidgetFieldKind.Repeater, Order = 10, ItemLabel = "شبکه", AddLabel = "افزودن شبکه", ItemTitleField = "Label", MaxItems = 20)]
    public List<SocialIconItem> Items { get; set; } = new();

    [RegularExpression("^(circle|square|rounded|plain)$")]
    [Display(Name = "شکل")]
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "circle:دایره|square:مربع|rounded:گوشه‌گرد|plain:بدون قاب")]
    public string Shape { get; set; } = "circle";

    [RegularExpression("^(solid|soft|outline|plain)$")]
    [Display(Name = "سبک")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "solid:توپر|soft:ملایم|outline:خطی|plain:ساده")]
    public string Variant { get; set; } = "soft";

    [RegularExpression("^(sm|md|lg)$")]
    [Display(Name = "اندازه")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "sm:کوچک|md:متوسط|lg:بزرگ")]
    public string Size { get; set; } = "md";

    [RegularExpression("^(start|center|end)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "start:راست|center:وسط|end:چپ")]
    public string Alignment { get; set; } = "start";

    /// <summary>
    /// A pixel gap from 0 to 40 inclusive, so values such as -1 or 41 fail validation. The default
    /// is 8.
    /// </summary>
    [Range(0, 40)]
    [Display(Name = "فاصله (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 60)]
    public int Gap { get; set; } = 8;
}
