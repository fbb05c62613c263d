using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostCarousel;

/// <summary> تنظیمات اسلایدر مطالب. </summary>
public sealed class PostCarouselSettings : IWidgetCacheTags
{
	/// <summary> گرفتن برچسب‌های کش. </summary>
	/// <returns>برچسب‌های کش.</returns>
	public IReadOnlyList<string> GetCacheTags()
	{
		// Every carousel is tagged with "posts:all" plus one post-type tag, so it can be
		// invalidated globally or per type; a null PostType falls back to "posts:all", which
		// yields that tag twice.
		var tags = new List<string> { "posts:all", "posts:" + (PostType ?? "all") };
		// Category and tag share the "term:" prefix, so both are invalidated through the same term
		// tag. A missing id adds nothing, so with no filters the list holds only the two post
		// tags.
		tags.AddRange(CategoryId is { } c ? [$"term:{c}"] : []);
		// If TagId equals CategoryId, the same "term:" entry is added twice; duplicates are kept
		// as they are.
		tags.AddRange(TagId is { } t ? [$"term:{t}"] : []);
		return tags;
	}

	/// <summary> دریافت یا تنظیم شمارش. </summary>
	/// <value>شمارش.</value>
	[Range(2, 24), Display(Name = "تعداد مطالب"), WidgetField(WidgetFieldKind.Number, Order = 50)]
	public int Count { get; set; } = 8;

	/// <summary> دریافت یا تنظیم تعداد اسلایدهای قابل رؤیت. </summary>
	/// <value>تعداد اسلایدهای قابل رؤیت.</value>
	[Range(1, 6), Display(Name = "تعداد اسلاید قابل‌مشاهده"), WidgetField(WidgetFieldKind.Number, Order = 60)]
	public int SlidesPerView { get; set; } = 3;

	/// <summary> گرفتن یا تنظیم نوع مطلب. </summary>
	/// <value>نوع مطلب.</value>
	[StringLength(64), Display(Name = "نوع مطلب"), WidgetField(WidgetFieldKind.PostType, Order = 10)]
	public string? PostType { get; set; }

	/// <summary> گرفتن یا تنظیم شناسه دسته بندی. </summary>
	/// <value>شناسه دسته بندی.</value>
	[Display(Name = "دسته"), WidgetField(WidgetFieldKind.CategoryTerm, Order = 20)]
	public Guid? CategoryId { get; set; }

	/// <summary> گرفتن یا تنظیم شناسه برچسب. </summary>
	/// <value>شناسه برچسب.</value>
	[Display(Name = "برچسب"), WidgetField(WidgetFieldKind.TagTerm, Order = 30)]
	public Guid? TagId { get; set; }

	/// <summary> گرفتن یا تنظیم شناسه نویسنده. </summary>
	/// <value>شناسه نویسنده.</value>
	[Display(Name = "نویسنده"), WidgetField(WidgetFieldKind.PostAuthor, Order = 40)]
	public Guid? AuthorId { get; set; }

	/// <summary> گرفتن یا تنظیم ترتیب مرتب‌سازی. </summary>
	/// <value>ترتیب مرتب‌سازی.</value>
	[RegularExpression("^(published|modified|title|comments)$"), Display(Name = "مرتب‌سازی"), WidgetField(WidgetFieldKind.Select, Order = 70, Options = "published:تاریخ انتشار|modified:آخرین تغییر|title:عنوان|comments:دیدگاه")]
	public string OrderBy { get; set; } = "published";

	/// <summary> دریافت یا تنظیم خودپخشی. </summary>
	/// <value>خودپخشی.</value>
	[Display(Name = "پخش خودکار"), WidgetField(WidgetFieldKind.Boolean, Order = 120)]
	public bool Autoplay { get; set; }

	/// <summary> دریافت یا تنظیم تأخیر پخش خودکار. </summary>
	/// <value>تأخیر پخش خودکار.</value>
	[Range(2000, 15000), Display(Name = "فاصله پخش خودکار (میلی‌ثانیه)"), WidgetField(WidgetFieldKind.Number, Order = 130)]
	public int AutoplayDelay { get; set; } = 5000;

	/// <summary> دریافت یا تنظیم توقف با قرارگرفتن نشانگر. </summary>
	/// <value>توقف با قرارگرفتن نشانگر.</value>
	[Display(Name = "توقف با قرارگرفتن نشانگر"), WidgetField(WidgetFieldKind.Boolean, Order = 140)]
	public bool PauseOnHover { get; set; } = true;

	/// <summary> دریافت یا تنظیم نمایش تصویر. </summary>
	/// <value>نمایش تصویر.</value>
	[Display(Name = "نمایش تصویر"), WidgetField(WidgetFieldKind.Boolean, Order = 80)]
	public bool ShowImage { get; set; } = true;

	/// <summary> گرفتن یا تنظیم نمایش خلاصه. </summary>
	/// <value>نمایش خلاصه.</value>
	[Display(Name = "نمایش خلاصه"), WidgetField(WidgetFieldKind.Boolean, Order = 90)]
	public bool ShowExcerpt { get; set; } = true;

	/// <summary> گرفتن یا تنظیم تعداد واژه‌های خلاصه. </summary>
	/// <value>تعداد واژه‌های خلاصه.</value>
	[Range(5, 80), Display(Name = "واژه‌های خلاصه"), WidgetField(WidgetFieldKind.Number, Order = 100)]
	public int ExcerptWords { get; set; } = 18;

	/// <summary> گرفتن یا تنظیم نمایش اطلاعات مطلب. </summary>
	/// <value>نمایش اطلاعات مطلب.</value>
	[Display(Name = "نمایش اطلاعات"), WidgetField(WidgetFieldKind.Boolean, Order = 110)]
	public bool ShowMeta { get; set; } = true;
}

/// <summary> مدل نمای اسلایدر مطالب. </summary>
public sealed record PostCarouselViewModel(PostCarouselSettings Settings, IReadOnlyList<WidgetPostSummary> Posts);

/// <summary>کامپوننت نمای اسلایدر مطالب.</summary>
[ViewComponent(Name = "post-carousel"), Widget("postCarousel", DisplayName = "اسلایدر مطالب", Category = "content", Icon = "ri-slideshow-3-line", SettingsType = typeof(PostCarouselSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostCarouselViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
	/// <summary>درخواست ناهمزمان واکشی.</summary>
	/// <param name="settings">تنظیمات.</param>
	/// <returns>نتیجه مشاهده کامپوننت.</returns>
	public async Task<IViewComponentResult> InvokeAsync(PostCarouselSettings settings)
	{
		// Only the first registered provider is ever used, so registration order decides which
		// source feeds the carousel.
		var provider = providers.FirstOrDefault();
		// With no provider registered, the view still renders, with an empty list instead of
		// failing.
		IReadOnlyList<WidgetPostSummary> posts = Array.Empty<WidgetPostSummary>();
		// The query asks for page 1 with a page size of Count, so at most Count posts (2 to 24
		// when validation holds) are shown. The two true flags and the trailing 0 are passed
		// through unchanged. AuthorId filters the query but adds no cache tag, so a change to one
		// author only refreshes this widget through "posts:all".
		if (provider is not null)
			posts = (await provider.QueryAsync(new WidgetPostQuery(settings.PostType, settings.CategoryId, settings.TagId, settings.AuthorId, settings.OrderBy, true, true, 1, settings.Count, 0))).Items;
		// The settings go to the view along with the posts, since display options such as
		// SlidesPerView and Autoplay are applied there, not in the query.
		return View(new PostCarouselViewModel(settings, posts));
	}
}
