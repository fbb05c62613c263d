/*
 * Holds the rating widget's editable values and their validation bounds, which the rating view
 * component renders unchanged.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Rating;

/// <summary>
/// Settings of the "rating" widget: a value, its scale, and how it is drawn.
/// </summary>
public sealed class RatingSettings
{
    /// <summary>
    /// The range is inclusive, so 0 and 10 pass. Because the property is a double, fractional
    /// values such as the default 4.5 are allowed.
    /// </summary>
    [Range(0, 10)]
    [Display(Name = "امتیاز")]
    [WidgetField(WidgetFieldKind.Number, Order = 10)]
    public double Value { get; set; } = 4.5;

    /// <summary>
    /// A whole number from 1 to 10 inclusive, so 0 and 11 fail. The default is 5.
    /// </summary>
    [Range(1, 10)]
    [Display(Name = "بیشینه")]
    [WidgetField(WidgetFieldKind.Number, Order = 20)]
    public int Max { get; set; } = 5;

    [RegularExpression("^(sm|md|lg)$")]
    [Display(Name = "اندازه")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "sm:کوچک|md:متوسط|lg:بزرگ")]
    public string Size { get; set; } = "md";

    [RegularExpression("^(start|center|end)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "start:راست|center:وسط|end:چپ")]
    public string Alignment { get; set; } = "start";

    [Display(Name = "نمایش عدد امتیاز")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    public bool ShowValue { get; set; } = true;
}
