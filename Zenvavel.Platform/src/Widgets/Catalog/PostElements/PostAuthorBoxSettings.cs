/*
 * Holds the author box widget's editable settings on top of the selected-post base class: a
 * heading toggle, the heading text and an author-archive link flag. Each one starts from its
 * public Default_ constant and appears in the editor in WidgetField Order 20, 30, 40.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

/// <summary>
/// Author box settings; the heading text is capped at 120 characters.
/// </summary>
public sealed class PostAuthorBoxSettings : SelectedPostSettings
{
    public const bool Default_ShowHeading = true;
    public const string Default_Heading = "درباره نویسنده";
    public const bool Default_LinkArchive = true;

    [Display(Name = "نمایش عنوان")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 20)]
    public bool ShowHeading { get; set; } = Default_ShowHeading;

    [StringLength(120)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string Heading { get; set; } = Default_Heading;

    [Display(Name = "پیوند آرشیو نویسنده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool LinkArchive { get; set; } = Default_LinkArchive;
}
