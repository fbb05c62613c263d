using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.NoticeBar;

/// <summary>تنظیمات نوار اطلاع‌رسانی.</summary>
public sealed class NoticeBarSettings
{
	/// <summary>متن نمایشی.</summary>
	[Required, Display(Name = "متن"), WidgetField(WidgetFieldKind.RichText, Rows = 3, Order = 10)]
	public string TextHtml { get; set; } = "متن اطلاع‌رسانی";

	/// <summary>نام کلاس آیکون.</summary>
	[StringLength(64), Display(Name = "آیکون"), WidgetField(WidgetFieldKind.Icon, Order = 20)]
	public string? Icon { get; set; }

	/// <summary>متن دکمه. خالی یعنی بدون دکمه.</summary>
	[StringLength(120), Display(Name = "متن دکمه"), WidgetField(WidgetFieldKind.Text, Order = 30)]
	public string? ActionText { get; set; }

	/// <summary>پیوند دکمه.</summary>
	[StringLength(2048), Display(Name = "پیوند دکمه"), WidgetField(WidgetFieldKind.Url, Order = 40)]
	public string? ActionUrl { get; set; }

	/// <summary>سبک رنگی نوار.</summary>
	[RegularExpression("^(primary|secondary|accent|neutral|success|warning|danger|info|dark)$"), Display(Name = "رنگ"), WidgetField(WidgetFieldKind.Select, Order = 50, Options = "primary:اصلی|secondary:دوم|accent:تأکید|neutral:خنثی|success:سبز|warning:نارنجی|danger:قرمز|info:آبی|dark:تیره")]
	public string Tone { get; set; } = "info";

	/// <summary>تراز متن.</summary>
	[RegularExpression("^(start|center)$"), Display(Name = "تراز"), WidgetField(WidgetFieldKind.Select, Order = 60, Options = "start:راست|center:وسط")]
	public string Alignment { get; set; } = "center";

	/// <summary>امکان بستن نوار.</summary>
	[Display(Name = "قابل بستن"), WidgetField(WidgetFieldKind.Boolean, Order = 70)]
	public bool Dismissible { get; set; } = true;

	/// <summary>کلید یادسپاری بستن.</summary>
	[StringLength(64), RegularExpression(@"^[A-Za-z0-9_.:-]{1,64}$"), Display(Name = "کلید یادسپاری بستن"), WidgetField(WidgetFieldKind.Text, Order = 80)]
	public string StorageKey { get; set; } = "notice-1";

	/// <summary>چسبیدن به بالای صفحه.</summary>
	[Display(Name = "چسبیدن به بالای صفحه"), WidgetField(WidgetFieldKind.Boolean, Order = 90)]
	public bool Sticky { get; set; }
}

/// <summary>کامپوننت نمای نوار اطلاع‌رسانی.</summary>
[ViewComponent(Name = "notice-bar"), Widget("noticeBar", DisplayName = "نوار اطلاع‌رسانی", Category = "site", Icon = "ri-megaphone-line", SettingsType = typeof(NoticeBarSettings), SettingsProcessorType = typeof(Services.NoticeBarSettingsProcessor), IsCacheable = true)]
public sealed class NoticeBarViewComponent : ViewComponent
{
	/// <summary>درخواست همگام واکشی.</summary>
	/// <param name="settings">تنظیمات.</param>
	/// <returns>نتیجه مشاهده کامپوننت.</returns>
	public IViewComponentResult Invoke(NoticeBarSettings settings) => View(settings);
}
