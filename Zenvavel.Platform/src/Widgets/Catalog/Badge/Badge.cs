/*
 * Defines the badge widget's settings and a view component that passes them to its view. Required
 * text, four fixed-choice style properties, an optional icon and an optional link make up the
 * model. Each choice property is limited by an anchored pattern whose names match its Options
 * keys, and each starts from a default that is inside its set.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Badge;

public sealed class BadgeSettings
{
    /// <summary>
    /// Required plus a non-empty default means a new badge is valid before any edits, and its text
    /// is limited to 120 characters.
    /// </summary>
    [Required, StringLength(120)]
    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Text { get; set; } = "برچسب";

    [RegularExpression(@"^(primary|secondary|accent|neutral|success|warning|danger|info|dark|light)$")]
    [Display(Name = "رنگ")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options =
        "primary:اصلی|secondary:دوم|accent:تأکید|neutral:خنثی|success:سبز|warning:نارنجی|danger:قرمز|info:آبی|dark:تیره|light:روشن")]
    public string Tone { get; set; } = "primary";

    [RegularExpression(@"^(solid|soft|outline|plain)$")]
    [Display(Name = "سبک")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "solid:توپر|soft:ملایم|outline:خطی|plain:بدون زمینه")]
    public string Variant { get; set; } = "soft";

    /// <summary>
    /// Only the four names xs, sm, md and lg pass. The default "sm" is the second smallest.
    /// </summary>
    [RegularExpression(@"^(xs|sm|md|lg)$")]
    [Display(Name = "اندازه")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "xs:خیلی کوچک|sm:کوچک|md:متوسط|lg:بزرگ")]
    public string Size { get; set; } = "sm";

    [RegularExpression(@"^(pill|rounded|square)$")]
    [Display(Name = "شکل")]
    [WidgetField(WidgetFieldKind.Select, Order = 60, Options = "pill:کپسولی|rounded:گوشه‌گرد|square:گوشه‌تیز")]
    public string Shape { get; set; } = "pill";

    /// <summary>
    /// Icon has Order 20 even though it is declared after the style properties. That value falls
    /// between Text (10) and Tone (30).
    /// </summary>
    [StringLength(64)]
    [Display(Name = "آیکون (اختیاری)")]
    [WidgetField(WidgetFieldKind.Icon, Order = 20)]
    public string? Icon { get; set; }

    /// <summary>
    /// The 2048 limit is the only check on this value here, because no pattern constrains its form.
    /// </summary>
    [StringLength(2048)]
    [Display(Name = "پیوند (اختیاری)")]
    [WidgetField(WidgetFieldKind.Url, Order = 70)]
    public string? Url { get; set; }
}

[ViewComponent(Name = "badge")]
[Widget("badge",
    DisplayName = "برچسب", Category = "basic", Icon = "ri-price-tag-3-line",
    SettingsType = typeof(BadgeSettings),
    SettingsProcessorType = typeof(BadgeSettingsProcessor),
    IsCacheable = true)]
public sealed class BadgeViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(BadgeSettings settings) => View(settings);
}
