/*
 * Defines the alert widget's settings and a view component that hands them to its view. Attributes
 * set the editor field for each property and limit its values: a variant from a fixed set, a title
 * of up to 300 characters, an icon class of up to 64 characters, and a flag that makes the alert
 * dismissible.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Alert;

public sealed class AlertSettings
{
    /// <summary>
    /// The pattern and the Options string list the same eight variants, though in a different
    /// order. Values outside them fail validation, and new settings start as "info".
    /// </summary>
    [RegularExpression(@"^(primary|secondary|success|danger|warning|info|light|dark)$")]
    [Display(Name = "نوع")]
    [WidgetField(WidgetFieldKind.Select, Order = 10,
        Options = "info:اطلاع|success:موفقیت|warning:هشدار|danger:خطا|primary:اصلی|secondary:ثانویه|light:روشن|dark:تیره")]
    public string Variant { get; set; } = "info";

    [StringLength(300)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string? Title { get; set; }

    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.RichText, Order = 30, Rows = 4)]
    public string DescriptionHtml { get; set; } = string.Empty;

    [StringLength(64)]
    [Display(Name = "کلاس آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 40)]
    public string? Icon { get; set; }

    /// <summary>
    /// This is false unless the author turns it on, so alerts cannot be closed by default.
    /// </summary>
    [Display(Name = "قابل بستن")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    public bool Dismissible { get; set; }
}

[ViewComponent(Name = "alert")]
[Widget("alert",
    DisplayName = "پیام هشدار", Category = "general", Icon = "ri-information-line",
    SettingsType = typeof(AlertSettings),
    SettingsProcessorType = typeof(AlertSettingsProcessor),
    IsCacheable = true)]
public sealed class AlertViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(AlertSettings settings) => View(settings);
}
