/*
 * Holds a required anchor id of at most 64 characters that must start with an ASCII letter,
 * followed only by letters, digits, hyphens or underscores; the default section-1 passes.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.MenuAnchor;

public sealed class MenuAnchorSettings
{
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    [Required]
    [StringLength(64)]
    [RegularExpression("^[A-Za-z][A-Za-z0-9_-]*$", ErrorMessage = "شناسه باید با حرف انگلیسی شروع شود و فقط شامل حرف، عدد، خط تیره و زیرخط باشد.")]
    [Display(Name = "شناسهٔ لنگر")]
    public string AnchorId { get; set; } = "section-1";
}
