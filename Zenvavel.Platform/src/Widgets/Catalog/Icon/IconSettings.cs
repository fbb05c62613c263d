/*
 * Defines the settings of a single icon widget. Size, Shape and Alignment are closed value sets:
 * each RegularExpression lists the allowed tokens, and the matching Options string gives the
 * editor the same tokens as value:label pairs separated by |. Adding a token therefore means
 * changing both the pattern and the Options string.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Icon;

public sealed class IconSettings
{
    [Required, StringLength(64)]
    [Display(Name = "کلاس آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 10)]
    public string Icon { get; set; } = "ri-star-line";

    /// <summary>
    /// Only sm, md, lg or xl pass validation, and the default md is one of them.
    /// </summary>
    [RegularExpression("^(sm|md|lg|xl)$")]
    [Display(Name = "اندازه")]
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "sm:کوچک|md:متوسط|lg:بزرگ|xl:خیلی بزرگ")]
    public string Size { get; set; } = "md";

    [RegularExpression("^(default|circle|square)$")]
    [Display(Name = "قاب")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "default:بدون قاب|circle:دایره|square:مربع")]
    public string Shape { get; set; } = "default";

    [RegularExpression("^(start|center|end)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "start:راست|center:وسط|end:چپ")]
    public string Alignment { get; set; } = "center";

    [StringLength(2048), Display(Name = "پیوند (اختیاری)")]
    [WidgetField(WidgetFieldKind.Url, Order = 50)]
    public string? Url { get; set; }
}
