using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Divider;

/// <summary>
/// Settings for the "divider" built-in widget: a horizontal rule between sections.
/// </summary>
public sealed class DividerSettings
{
	/// <summary>
	/// The rule's line style.
	/// </summary>
	[RegularExpression("^(solid|dashed|dotted)$")]
	[Display(Name = "نوع خط")]
	[WidgetField(WidgetFieldKind.Select, Order = 10, Options = "solid:ممتد|dashed:خط‌چین|dotted:نقطه‌چین")]
	public string? Style { get; set; } = "solid";

	/// <summary>
	/// The space above and below the rule.
	/// </summary>
	[RegularExpression("^(sm|md|lg)$")]
	[Display(Name = "فاصله")]
	[WidgetField(WidgetFieldKind.Select, Order = 20, Options = "sm:کم|md:متوسط|lg:زیاد")]
	public string? Spacing { get; set; } = "md";
}
