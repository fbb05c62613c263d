/*
 * Holds the editable options of the post search widget, each shown in its admin form in Order
 * sequence with a Persian label and a default value.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostSearch;

/// <summary>
/// Settings of the "postSearch" widget: a search box over the posts archive.
/// </summary>
public sealed class PostSearchSettings
{
    /// <summary>
    /// StringLength caps the placeholder at 200 characters when the form is validated.
    /// </summary>
    [StringLength(200)]
    [Display(Name = "متن راهنما")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Placeholder { get; set; } = "جست‌وجو در مطالب";

    [StringLength(80)]
    [Display(Name = "متن دکمه")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string ButtonText { get; set; } = "جست‌وجو";

    [Display(Name = "نمایش دکمه")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool ShowButton { get; set; } = true;
}
