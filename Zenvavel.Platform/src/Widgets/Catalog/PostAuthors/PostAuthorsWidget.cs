using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostAuthors;

/// <summary> تنظیمات فهرست نویسندگان مطالب. </summary>
public sealed class PostAuthorsSettings : IWidgetCacheTags
{
	/// <summary> گرفتن برچسب‌های کش. </summary>
	/// <returns>برچسب‌های کش.</returns>
	public IReadOnlyList<string> GetCacheTags() => ["posts:all", "post-authors"];

	/// <summary> گرفتن یا تنظیم شمارش. </summary>
	/// <value>شمارش.</value>
	[Range(1, 100), Display(Name = "تعداد نویسنده"), WidgetField(WidgetFieldKind.Number, Order = 10)]
	public int Count { get; set; } = 10;

	/// <summary> گرفتن یا تنظیم چیدمان. </summary>
	/// <value>چیدمان.</value>
	[RegularExpression("^(list|cards|compact)$"), Display(Name = "نمایش"), WidgetField(WidgetFieldKind.Select, Order = 20, Options = "list:فهرست|cards:کارت|compact:فشرده")]
	public string Layout { get; set; } = "list";

	/// <summary> دریافت یا تنظیم نمایش تعداد مطالب. </summary>
	/// <value>نمایش تعداد مطالب.</value>
	[Display(Name = "نمایش تعداد مطالب"), WidgetField(WidgetFieldKind.Boolean, Order = 30)]
	public bool ShowPostCount { get; set; } = true;

	/// <summary> گرفتن یا تنظیم پیوند به آرشیو نویسنده. </summary>
	/// <value>پیوند به آرشیو نویسنده.</value>
	[Display(Name = "پیوند به آرشیو نویسنده"), WidgetField(WidgetFieldKind.Boolean, Order = 40)]
	public bool LinkArchive { get; set; } = true;
}

/// <summary> مدل نمای نویسندگان مطالب. </summary>
public sealed record PostAuthorsViewModel(PostAuthorsSettings Settings, IReadOnlyList<WidgetPostAuthor> Authors);

/// <summary>کامپوننت نمای نویسندگان مطالب.</summary>
[ViewComponent(Name = "post-authors"), Widget("postAuthors", DisplayName = "نویسندگان مطالب", Category = "content", Icon = "ri-team-line", SettingsType = typeof(PostAuthorsSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostAuthorsViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
	/// <summary>درخواست ناهمزمان واکشی.</summary>
	/// <param name="settings">تنظیمات.</param>
	/// <returns>نتیجه مشاهده کامپوننت.</returns>
	public async Task<IViewComponentResult> InvokeAsync(PostAuthorsSettings settings)
	{
		// As with the carousel, only the first registered provider is consulted; any others are
		// ignored.
		var provider = providers.FirstOrDefault();
		// Without a provider the widget renders an empty author list rather than throwing.
		IReadOnlyList<WidgetPostAuthor> authors = Array.Empty<WidgetPostAuthor>();
		// The null first argument is passed as is, and Count (1 to 100) caps how many authors come
		// back. Layout, ShowPostCount and LinkArchive do not reach the provider; only the view
		// reads them.
		if (provider is not null) authors = await provider.GetAuthorsAsync(null, settings.Count);
		// The cached output is invalidated by the "posts:all" and "post-authors" tags, since these
		// settings hold no filter-specific tags.
		return View(new PostAuthorsViewModel(settings, authors));
	}
}
