/*
 * Editor settings for the post-info widget, choosing which post details appear, the separator
 * between them and the layout. The Default_ constants serve as the initial property values, and
 * the cache tags widen when categories or tags are shown.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

public sealed class PostInfoSettings : SelectedPostSettings
{
    public const bool Default_ShowAuthor = true;
    public const bool Default_ShowDate = true;
    public const bool Default_ShowComments = true;
    public const string Default_Separator = "•";
    public const string Default_Layout = "horizontal";

    [Display(Name = "نمایش نویسنده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 20)]
    public bool ShowAuthor { get; set; } = Default_ShowAuthor;

    [Display(Name = "نمایش تاریخ")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool ShowDate { get; set; } = Default_ShowDate;

    [Display(Name = "نمایش دیدگاه‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool ShowComments { get; set; } = Default_ShowComments;

    [Display(Name = "نمایش دسته‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    public bool ShowCategories { get; set; }

    [Display(Name = "نمایش برچسب‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)]
    public bool ShowTags { get; set; }

    /// <summary>
    /// Adds "posts:all" to the inherited tags only when categories or tags are shown. For example,
    /// with ShowTags true and base tags [a], the result is [a, "posts:all"]; with both flags false,
    /// the base list is returned unchanged.
    /// </summary>
    public override IReadOnlyList<string> GetCacheTags()
        => ShowCategories || ShowTags ? [.. base.GetCacheTags(), "posts:all"] : base.GetCacheTags();

    /// <summary>
    /// At most 8 characters pass validation.
    /// </summary>
    [StringLength(8)]
    [Display(Name = "جداکننده")]
    [WidgetField(WidgetFieldKind.Text, Order = 70)]
    public string Separator { get; set; } = Default_Separator;

    /// <summary>
    /// Only horizontal or vertical pass validation.
    /// </summary>
    [RegularExpression("^(horizontal|vertical)$")]
    [Display(Name = "چیدمان")]
    [WidgetField(WidgetFieldKind.Select, Order = 80, Options = "horizontal:افقی|vertical:عمودی")]
    public string Layout { get; set; } = Default_Layout;
}
