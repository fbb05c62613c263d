using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.RawHtml;

/// <summary>
/// The HTML widget's administrable settings. The widget requires the
/// <c>admin.page_builder.raw_html</c> permission (see
/// <see cref="WidgetAttribute.RequiredPermission"/>).
/// </summary>
public sealed class RawHtmlSettings
{
    /// <summary>
    /// The HTML the widget renders.
    /// </summary>
    [Display(Name = "HTML خام")]
    [WidgetField(WidgetFieldKind.RawHtml, Order = 10, Rows = 10)]
    public string Html { get; set; } = string.Empty;
}
