using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Figure;

/// <summary>
/// Settings for the "figure" built-in widget: one image with an optional caption.
/// </summary>
public sealed partial class FigureSettings
{
    /// <summary>
    /// The image to show, picked from the media library.
    /// </summary>
    [Display(Name = "تصویر")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 10)]
    public Guid? MediaId { get; set; }

    /// <summary>
    /// The image's alternative text for screen readers and SEO.
    /// </summary>
    [StringLength(500)]
    [Display(Name = "متن جایگزین")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string? AltText { get; set; }

    /// <summary>
    /// An optional caption shown below the image.
    /// </summary>
    [StringLength(300)]
    [Display(Name = "زیرنویس")]
    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    public string? Caption { get; set; }

    /// <summary>
    /// An optional link the image points to.
    /// </summary>
    [StringLength(2048)]
    [Display(Name = "پیوند")]
    [WidgetField(WidgetFieldKind.Url, Order = 120)]
    public string? Url { get; set; }
}
