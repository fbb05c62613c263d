/*
 * Holds the settings for a previous/next post link widget: two labels capped at 80 characters and
 * a toggle for post titles, each starting from its public Default_ constant. GetCacheTags appends
 * "posts:all" to the base tags every time, so this widget's cache is tagged with it whatever the
 * settings are.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

/// <summary>
/// Previous/next link settings; labels are capped at 80 characters.
/// </summary>
public sealed class PostNavigationSettings : SelectedPostSettings
{
    public const string Default_PreviousLabel = "مطلب قبلی";
    public const string Default_NextLabel = "مطلب بعدی";
    public const bool Default_ShowTitles = true;

    [StringLength(80)]
    [Display(Name = "برچسب مطلب قبلی")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string PreviousLabel { get; set; } = Default_PreviousLabel;

    [StringLength(80)]
    [Display(Name = "برچسب مطلب بعدی")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string NextLabel { get; set; } = Default_NextLabel;

    /// <summary>
    /// Order 40 puts this toggle after both labels (20 and 30) in the editor.
    /// </summary>
    [Display(Name = "نمایش عنوان مطالب")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool ShowTitles { get; set; } = Default_ShowTitles;

    /// <summary>
    /// Always adds "posts:all" to the base tags.
    /// </summary>
    public override IReadOnlyList<string> GetCacheTags() => [.. base.GetCacheTags(), "posts:all"];
}
