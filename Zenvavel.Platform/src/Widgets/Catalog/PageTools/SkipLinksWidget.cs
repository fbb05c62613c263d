using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PageTools;

/// <summary>یک پیوند پرش در نوار پرش سریع.</summary>
public sealed class SkipLinkItem
{
	/// <summary>متن پیوند.</summary>
	[Required, StringLength(120), Display(Name = "متن"), WidgetField(WidgetFieldKind.Text, Order = 10)]
	public string Text { get; set; } = string.Empty;

	/// <summary>شناسهٔ مقصد (بدون #).</summary>
	[Required, StringLength(64), RegularExpression("^[A-Za-z][A-Za-z0-9_:.-]{0,63}$"), Display(Name = "شناسهٔ مقصد (بدون #)"), WidgetField(WidgetFieldKind.Text, Order = 20)]
	public string TargetId { get; set; } = "main";
}

/// <summary>تنظیمات نوار پرش سریع.</summary>
public sealed class SkipLinksSettings
{
	/// <summary>پیوندهای پرش.</summary>
	[Display(Name = "پیوندهای پرش"), WidgetField(WidgetFieldKind.Repeater, Order = 10, ItemLabel = "پیوند", AddLabel = "افزودن پیوند", ItemTitleField = "Text", MaxItems = 6)]
	public List<SkipLinkItem> Items { get; set; }
}

/// <summary>کامپوننت نمای پیوندهای پرش سریع.</summary>
[ViewComponent(Name = "skip-links"), Widget("skipLinks", DisplayName = "پیوندهای پرش سریع", Category = "site", Icon = "ri-skip-forward-line", SettingsType = typeof(SkipLinksSettings), IsCacheable = true)]
public sealed class SkipLinksViewComponent : ViewComponent
{
	/// <summary>درخواست همگام واکشی.</summary>
	/// <param name="settings">تنظیمات.</param>
	/// <returns>نتیجه مشاهده کامپوننت.</returns>
	public IViewComponentResult Invoke(SkipLinksSettings settings) => View(settings);
}
