/*
 * Holds the settings of a single labelled progress bar: its fill percentage, whether the number
 * shows, its tone, thickness and striping. Validation attributes bound every number and restrict
 * the tone to a fixed list.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.ProgressBar;

/// <summary>
/// Settings of the "progressBar" widget: one labelled bar filled to a percentage.
/// </summary>
public sealed class ProgressBarSettings
{
    [StringLength(200)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string? Label { get; set; } = "پیشرفت";

    /// <summary>
    /// Range keeps the fill between 0 and 100 percent inclusive. The default of 75 shows a bar
    /// three-quarters full.
    /// </summary>
    [Range(0, 100)]
    [Display(Name = "مقدار (درصد)")]
    [WidgetField(WidgetFieldKind.Number, Order = 20)]
    public int Value { get; set; } = 75;

    [Display(Name = "نمایش درصد")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool ShowValue { get; set; } = true;

    /// <summary>
    /// The pattern accepts exactly the five tone keys that the Select options offer, so any other
    /// posted value fails validation. A tone added to Options must also be added here.
    /// </summary>
    [RegularExpression("^(primary|success|info|warning|danger)$")]
    [Display(Name = "رنگ")]
    [WidgetField(WidgetFieldKind.Select, Order = 40,
        Options = "primary:اصلی|success:سبز|info:آبی|warning:زرد|danger:قرمز")]
    public string Tone { get; set; } = "primary";

    /// <summary>
    /// Thickness in pixels, limited to 4 through 48.
    /// </summary>
    [Range(4, 48)]
    [Display(Name = "ضخامت (px)")]
    [WidgetField(WidgetFieldKind.Number, Order = 50)]
    public int HeightPx { get; set; } = 12;

    [Display(Name = "راه‌راه")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)]
    public bool Striped { get; set; }
}
