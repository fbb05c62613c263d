/*
 * Editor settings for the single-post widget, with one Boolean for each part of the post it can
 * show, each backed by a public default constant. By default the title, meta, image, content,
 * terms and navigation are on, and the excerpt, author box and comments are off.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

public sealed class SinglePostSettings : SelectedPostSettings
{
    /// <summary>
    /// Each constant is used as its property's initializer, so changing a constant changes the
    /// default for newly created settings objects.
    /// </summary>
    public const bool Default_ShowTitle = true;
    public const bool Default_ShowMeta = true;
    public const bool Default_ShowExcerpt = false;
    public const bool Default_ShowImage = true;
    public const bool Default_ShowContent = true;
    public const bool Default_ShowTerms = true;
    public const bool Default_ShowAuthorBox = false;
    public const bool Default_ShowNavigation = true;
    public const bool Default_ShowComments = false;

    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 20)]
    public bool ShowTitle { get; set; } = Default_ShowTitle;

    [Display(Name = "اطلاعات مطلب")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool ShowMeta { get; set; } = Default_ShowMeta;

    [Display(Name = "خلاصه")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    public bool ShowExcerpt { get; set; } = Default_ShowExcerpt;

    /// <summary>
    /// Declared after ShowExcerpt but given Order 40, so by Order it falls between ShowMeta at 30
    /// and ShowExcerpt at 50.
    /// </summary>
    [Display(Name = "تصویر شاخص")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool ShowImage { get; set; } = Default_ShowImage;

    [Display(Name = "محتوا")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)]
    public bool ShowContent { get; set; } = Default_ShowContent;

    [Display(Name = "دسته‌ها و برچسب‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool ShowTerms { get; set; } = Default_ShowTerms;

    [Display(Name = "باکس نویسنده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 80)]
    public bool ShowAuthorBox { get; set; } = Default_ShowAuthorBox;

    [Display(Name = "ناوبری قبلی/بعدی")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 90)]
    public bool ShowNavigation { get; set; } = Default_ShowNavigation;

    [Display(Name = "دیدگاه‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 100)]
    public bool ShowComments { get; set; } = Default_ShowComments;
}
