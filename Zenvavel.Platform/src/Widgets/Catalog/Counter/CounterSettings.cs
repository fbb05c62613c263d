using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Counter;

/// <summary>
/// Settings for the "counter" built-in widget: a number that animates up to a target on the page's first view.
/// </summary>
public sealed class CounterSettings
{
    /// <summary>
    /// The number the count starts from.
    /// </summary>
    [Range(0, 1_000_000_000)]
    [Display(Name = "عدد شروع")]
    [WidgetField(WidgetFieldKind.Number, Order = 10)]
    public long StartValue { get; set; }

    /// <summary>
    /// The number the count stops at.
    /// </summary>
    [Range(0, 1_000_000_000)]
    [Display(Name = "عدد پایان")]
    [WidgetField(WidgetFieldKind.Number, Order = 20)]
    public long EndValue { get; set; } = 100;

    /// <summary>
    /// How long the animation takes, in milliseconds.
    /// </summary>
    [Range(100, 20000)]
    [Display(Name = "مدت انیمیشن (میلی‌ثانیه)")]
    [WidgetField(WidgetFieldKind.Number, Order = 30)]
    public int DurationMs { get; set; } = 2000;

    /// <summary>
    /// A text shown before the number, like "$".
    /// </summary>
    [StringLength(32)]
    [Display(Name = "پیشوند")]
    [WidgetField(WidgetFieldKind.Text, Order = 40)]
    public string? Prefix { get; set; }

    /// <summary>
    /// A text shown after the number, like "+".
    /// </summary>
    [StringLength(32)]
    [Display(Name = "پسوند")]
    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    public string? Suffix { get; set; }

    /// <summary>
    /// A caption shown below the number.
    /// </summary>
    [StringLength(300)]
    [Display(Name = "برچسب")]
    [WidgetField(WidgetFieldKind.Text, Order = 60)]
    public string? Label { get; set; }

    /// <summary>
    /// Renders the number with Persian digits.
    /// </summary>
    [Display(Name = "ارقام فارسی")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool PersianDigits { get; set; } = true;
}
