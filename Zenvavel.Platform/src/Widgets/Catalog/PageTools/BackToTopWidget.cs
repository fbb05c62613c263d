using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PageTools;

/// <summary>تنظیمات ابزار بازگشت به بالا.</summary>
public sealed class BackToTopSettings
{
	/// <summary>نام کلاس آیکون.</summary>
	[StringLength(64), Display(Name = "آیکون"), WidgetField(WidgetFieldKind.Icon, Order = 10)]
	public string Icon { get; set; } = "ri-arrow-up-line";

	/// <summary>برچسب دسترس‌پذیری و عنوان.</summary>
	[StringLength(80), Display(Name = "برچسب (برای صفحه‌خوان)"), WidgetField(WidgetFieldKind.Text, Order = 20)]
	public string Label { get; set; } = "بازگشت به بالای صفحه";

	/// <summary>نمایش دائمی متن کنار آیکون.</summary>
	[Display(Name = "نمایش متن کنار آیکون"), WidgetField(WidgetFieldKind.Boolean, Order = 30)]
	public bool ShowLabel { get; set; }

	/// <summary>سمت دکمه.</summary>
	[RegularExpression("^(start|end)$"), Display(Name = "جای دکمه"), WidgetField(WidgetFieldKind.Select, Order = 40, Options = "start:پایین راست|end:پایین چپ")]
	public string Side { get; set; } = "end";

	/// <summary>پیمایش عمودی (px) پیش از نمایش.</summary>
	[Range(100, 4000), Display(Name = "آستانهٔ نمایش (px)"), WidgetField(WidgetFieldKind.Number, Order = 50)]
	public int Threshold { get; set; } = 500;

	/// <summary>شکل ظاهری.</summary>
	[RegularExpression("^(circle|rounded|square)$"), Display(Name = "شکل"), WidgetField(WidgetFieldKind.Select, Order = 60, Options = "circle:دایره|rounded:گوشه‌گرد|square:مربع")]
	public string Shape { get; set; } = "circle";
}

/// <summary>کامپوننت نمای بازگشت به بالا.</summary>
[ViewComponent(Name = "back-to-top"), Widget("backToTop", DisplayName = "بازگشت به بالا", Category = "site", Icon = "ri-arrow-up-circle-line", SettingsType = typeof(BackToTopSettings), SettingsProcessorType = typeof(Services.BackToTopSettingsProcessor), IsCacheable = true)]
public sealed class BackToTopViewComponent : ViewComponent
{
	/// <summary>درخواست همگام واکشی.</summary>
	/// <param name="settings">تنظیمات.</param>
	/// <returns>نتیجه مشاهده کامپوننت.</returns>
	public IViewComponentResult Invoke(BackToTopSettings settings) => View(settings);
}
