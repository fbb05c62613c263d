/*
 * Editor settings for the post-terms widget: which taxonomy to list, the separator between terms
 * and whether terms link to their archive.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

public sealed class PostTermsSettings : SelectedPostSettings
{
    public const string Default_Taxonomy = "category";
    public const string Default_Separator = "،";
    public const bool Default_Link = true;

    /// <summary>
    /// Only category or tag pass validation.
    /// </summary>
    [RegularExpression("^(category|tag)$")]
    [Display(Name = "طبقه‌بندی")]
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "category:دسته‌ها|tag:برچسب‌ها")]
    public string Taxonomy { get; set; } = Default_Taxonomy;

    [StringLength(8)]
    [Display(Name = "جداکننده")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string Separator { get; set; } = Default_Separator;

    [Display(Name = "پیوند به آرشیو")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool Link { get; set; } = Default_Link;

    /// <summary>
    /// Unlike PostInfoSettings, which adds it only under a condition, this class always appends
    /// "posts:all" to the inherited cache tags.
    /// </summary>
    public override IReadOnlyList<string> GetCacheTags() => [.. base.GetCacheTags(), "posts:all"];
}
