/*
 * Holds settings for a box with an image, a required title and a rich-text description. Validation
 * caps the title at 300 characters and the link at 2048. GetCacheTags tags renders with the chosen
 * media's id, and returns none when no media is set.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.ImageBox;

/// <summary>تصویر، عنوان و متن یک بلوک.</summary>
public sealed class ImageBoxSettings : IWidgetCacheTags
{
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 10)]
    [Display(Name = "تصویر")]
    public Guid? MediaId { get; set; }

    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    [Required]
    [StringLength(300)]
    [Display(Name = "عنوان")]
    public string Title { get; set; } = "عنوان باکس";

    [WidgetField(WidgetFieldKind.RichText, Order = 30, Rows = 4)]
    [Display(Name = "توضیحات")]
    public string DescriptionHtml { get; set; } = string.Empty;

    /// <summary>
    /// Only top or start pass validation; top is the default.
    /// </summary>
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "top:بالا|start:کنار")]
    [RegularExpression("^(top|start)$")]
    [Display(Name = "موقعیت تصویر")]
    public string ImagePosition { get; set; } = "top";

    [WidgetField(WidgetFieldKind.Url, Order = 50)]
    [StringLength(2048)]
    [Display(Name = "پیوند (اختیاری)")]
    public string? Url { get; set; }

    public IReadOnlyList<string> GetCacheTags()
    {
        if (MediaId is not { } id)
        {
            return [];
        }

        return [$"media:{id}"];
    }
}
