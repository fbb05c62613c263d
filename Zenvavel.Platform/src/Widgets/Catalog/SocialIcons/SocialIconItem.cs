/*
 * Describes one entry in the social icons repeater: an icon class, a label for screen readers, a
 * link, and whether the label is shown beside the icon.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SocialIcons;

public sealed class SocialIconItem
{
    /// <summary>
    /// An icon class, such as <c>ri-telegram-line</c>, picked through the
    /// <see cref="WidgetFieldKind.Icon"/> field.
    /// </summary>
    [Required]
    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 10)]
    public string Icon { get; set; } = "ri-telegram-line";

    /// <summary>
    /// Required with an empty default, so a newly added item fails validation until a label is
    /// typed. The repeater also uses this property as each item's title.
    /// </summary>
    [Required]
    [StringLength(80)]
    [Display(Name = "نام (برای صفحه‌خوان)")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Label { get; set; } = string.Empty;

    [Required]
    [StringLength(2048)]
    [Display(Name = "نشانی")]
    [WidgetField(WidgetFieldKind.Url, Order = 30)]
    public string Url { get; set; } = "#";

    [Display(Name = "نمایش نام کنار آیکون")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool ShowLabel { get; set; }
}
