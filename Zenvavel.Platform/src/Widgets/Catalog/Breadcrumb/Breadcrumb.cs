/*
 * Defines the breadcrumb widget: an item type for each step, a settings model and a view component
 * that passes the settings to its view. The steps are a repeater of up to ten items, each titled
 * by its Text. Attributes also fix the separator and size to small sets and give the accessible
 * label a default.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Breadcrumb;

public sealed class BreadcrumbItem
{
    /// <summary>
    /// Required means a step with no text fails validation. Text is also the field the repeater
    /// uses as each item's title.
    /// </summary>
    [Required, StringLength(200)]
    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Text { get; set; } = string.Empty;

    [StringLength(2048)]
    [Display(Name = "پیوند (خالی = صفحهٔ جاری)")]
    [WidgetField(WidgetFieldKind.Url, Order = 20)]
    public string? Url { get; set; }

    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 30)]
    public string? Icon { get; set; }
}

public sealed class BreadcrumbSettings
{
    /// <summary>
    /// The repeater is capped at ten steps, and an empty list is the default.
    /// </summary>
    [Display(Name = "مسیر")]
    [WidgetField(WidgetFieldKind.Repeater, Order = 10,
        ItemLabel = "مرحله", AddLabel = "افزودن مرحله", ItemTitleField = nameof(BreadcrumbItem.Text), MaxItems = 10)]
    public List<BreadcrumbItem> Items { get; set; } = [];

    /// <summary>
    /// The anchored pattern accepts only these four names, matching the Options keys. The default
    /// is "chevron".
    /// </summary>
    [RegularExpression(@"^(chevron|slash|dot|arrow)$")]
    [Display(Name = "جداکننده")]
    [WidgetField(WidgetFieldKind.Select, Order = 20,
        Options = "chevron:فلش|slash:خط مورب|dot:نقطه|arrow:پیکان")]
    public string Separator { get; set; } = "chevron";

    [RegularExpression(@"^(sm|md)$")]
    [Display(Name = "اندازه")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "sm:کوچک|md:متوسط")]
    public string Size { get; set; } = "sm";

    /// <summary>
    /// This is nullable and starts with a non-empty default, so an author can clear it. It is
    /// capped at 80 characters.
    /// </summary>
    [StringLength(80)]
    [Display(Name = "برچسب ناوبری (برای صفحه‌خوان)")]
    [WidgetField(WidgetFieldKind.Text, Order = 40)]
    public string? AriaLabel { get; set; } = "مسیر صفحه";
}

[ViewComponent(Name = "breadcrumb")]
[Widget("breadcrumb",
    DisplayName = "مسیر صفحه", Category = "site", Icon = "ri-guide-line",
    SettingsType = typeof(BreadcrumbSettings),
    SettingsProcessorType = typeof(BreadcrumbSettingsProcessor),
    IsCacheable = true)]
public sealed class BreadcrumbViewComponent : ViewComponent
{
    /// <summary>
    /// The view receives the settings as they are, including an empty Items list.
    /// </summary>
    public IViewComponentResult Invoke(BreadcrumbSettings settings) => View(settings);
}
