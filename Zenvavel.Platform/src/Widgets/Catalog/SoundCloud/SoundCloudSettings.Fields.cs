/*
 * Declares the editable fields of the SoundCloud embed widget as one part of a partial class: the
 * track URL, a set of on/off display switches, and pixel and percentage sizes. Each property
 * carries DataAnnotations validation and a WidgetField entry that sets its editor kind and Order.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SoundCloud;

public sealed partial class SoundCloudSettings
{
    /// <summary>
    /// Url accepts only absolute http, https or ftp addresses, and StringLength caps the text at
    /// 2048 characters.
    /// </summary>
    [Display(Name = "نشانی ساندکلاد")]
    [WidgetField(WidgetFieldKind.Url, Order = 10)]
    [Url]
    [StringLength(2048)]
    public string MediaUrl { get; set; }
        = "https://soundcloud.com/forss/flickermood";

    [Display(Name = "نوار رنگی بالای ساندکلاد را بردار")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 20)] public bool HideRelated { get; set; } = true;

    [Display(Name = "نظرات ساندکلاد را نشان نده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)] public bool ShowComments { get; set; }

    [Display(Name = "پخشگر ساندکلاد را ندار")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)] public bool HideCover { get; set; } = true;

    [Display(Name = "نام هنرمند/نام آهنگ را نشان نده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 50)] public bool HideUser { get; set; } = true;

    [Display(Name = "همراه با جزئیات رکورد سی پی/ آلبومی که آهنگ به آن تعلق دارد نشان نده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)] public bool HideTrack { get; set; } = true;

    /// <summary>
    /// All three numeric ranges are inclusive: the margin runs from 0 to 600, the height from 0 to
    /// 400 with a default of 350, and the transparency from 0 to 100 percent with a default of 70.
    /// </summary>
    [Range(0, 600)]
    [Display(Name = "فاصله پائین (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 70)]
    public int MarginBottom { get; set; }

    [Range(0, 400)]
    [Display(Name = "ارتفاع (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 80)]
    public int Height { get; set; } = 350;

    [Range(0, 100)]
    [Display(Name = "شفافیت خطوط موجود (درصد)")]
    [WidgetField(WidgetFieldKind.Number, Order = 90)]
    public int WaveTransparency { get; set; } = 70;

    [RegularExpression("^(minimal|compact)$")]
    [Display(Name = "ظاهر پخشگر")]
    [WidgetField(WidgetFieldKind.Select, Order = 100,
        Options = "minimal:پخشگر کامل|compact:پخشگر کوچک")]
    public string PlayerStyle { get; set; } = "minimal";
}
