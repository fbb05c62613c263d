/*
 * Describes an icon box widget: an icon class, a required title, a rich-text description, closed
 * choices for icon position and size, and an optional link. Each WidgetField Order sets the editor
 * sequence in steps of ten. Each RegularExpression must accept exactly the value tokens listed
 * before the colons in the matching Options string.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.IconBox;

public sealed class IconBoxSettings
{
    [Required, StringLength(64)]
    [Display(Name = "کلاس آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 10)]
    public string Icon { get; set; } = "ri-star-line";

    [Required, StringLength(300)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Title { get; set; } = "عنوان باکس";

    [Display(Name = "توضیحات")]
    [WidgetField(WidgetFieldKind.RichText, Order = 30, Rows = 4)]
    public string DescriptionHtml { get; set; } = string.Empty;

    [RegularExpression("^(top|start)$"), Display(Name = "موقعیت آیکون")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "top:بالا|start:کنار")]
    public string IconPosition { get; set; } = "top";

    /// <summary>
    /// IconSize defaults to lg, while the standalone icon widget defaults to md.
    /// </summary>
    [RegularExpression("^(sm|md|lg|xl)$"), Display(Name = "اندازهٔ آیکون")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "sm:کوچک|md:متوسط|lg:بزرگ|xl:خیلی بزرگ")]
    public string IconSize { get; set; } = "lg";

    [StringLength(2048), Display(Name = "پیوند (اختیاری)")]
    [WidgetField(WidgetFieldKind.Url, Order = 60)]
    public string? Url { get; set; }
}
