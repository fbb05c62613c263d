/*
 * Editor settings for the featured-image widget: whether the image links to its post, its aspect
 * ratio and whether it loads with high priority, each with a public default constant.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

public sealed class PostFeaturedImageSettings : SelectedPostSettings
{
    public const bool Default_Link = true;
    public const string Default_Ratio = "auto";
    public const bool Default_HighPriority = false;

    [Display(Name = "پیوند به مطلب")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 20)]
    public bool Link { get; set; } = Default_Link;

    /// <summary>
    /// The pattern admits exactly the four keys offered in Options, so any other Ratio value fails
    /// validation.
    /// </summary>
    [RegularExpression("^(16x9|4x3|1x1|auto)$")]
    [Display(Name = "نسبت تصویر")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "16x9:۱۶:۹|4x3:۴:۳|1x1:۱:۱|auto:خودکار")]
    public string Ratio { get; set; } = Default_Ratio;

    [Display(Name = "بارگذاری با اولویت بالا")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool HighPriority { get; set; }
}
