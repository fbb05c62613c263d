/*
 * Describes the image widget's editable settings: each property carries a WidgetField kind and
 * Order, and DataAnnotations attributes limit what validation accepts, such as 500 characters of
 * alt text. GetCacheTags links a cached render to the selected media item.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Image;

public sealed class ImageSettings : IWidgetCacheTags
{
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 10)]
    [Display(Name = "تصویر")]
    public Guid? MediaId { get; set; }

    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    [StringLength(500)]
    [Display(Name = "متن جایگزین")]
    public string? AltText { get; set; }

    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "start:راست|center:وسط|end:چپ|stretch:تمام‌عرض")]
    [RegularExpression("^(start|center|end|stretch)$")]
    [Display(Name = "تراز")]
    public string Alignment { get; set; } = "center";

    [WidgetField(WidgetFieldKind.Url, Order = 40)]
    [StringLength(2048)]
    [Display(Name = "پیوند (اختیاری)")]
    public string? Url { get; set; }

    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    [Display(Name = "بارگذاری تنبل")]
    public bool LazyLoad { get; set; } = true;

    public IReadOnlyList<string> GetCacheTags()
    {
        // No media selected means no tag; a MediaId of g gives the single tag media:g.
        if (MediaId is not { } id)
        {
            return [];
        }

        return [$"media:{id}"];
    }
}
