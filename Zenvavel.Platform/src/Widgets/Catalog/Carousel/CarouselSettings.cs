using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Carousel;

/// <summary>
/// One slide in a carousel.
/// </summary>
public sealed class CarouselSlide
{
	/// <summary>
	/// The slide image, picked from the media library.
	/// </summary>
	[Display(Name = "تصویر")]
	[WidgetField(WidgetFieldKind.MediaSelect, Order = 10)]
	public Guid? MediaId { get; set; }

	/// <summary>
	/// The image's alternative text for screen readers and SEO.
	/// </summary>
	[StringLength(300)]
	[Display(Name = "متن جایگزین تصویر")]
	[WidgetField(WidgetFieldKind.Text, Order = 20)]
	public string? AltText { get; set; }

	/// <summary>
	/// The slide's heading, drawn over the image when it has one.
	/// </summary>
	[StringLength(200)]
	[Display(Name = "عنوان")]
	[WidgetField(WidgetFieldKind.Text, Order = 30)]
	public string? Title { get; set; }

	/// <summary>
	/// Extra text, drawn with the heading when there is one.
	/// </summary>
	[StringLength(400)]
	[Display(Name = "توضیح")]
	[WidgetField(WidgetFieldKind.Text, Order = 40)]
	public string? Text { get; set; }

	/// <summary>
	/// The label of the link button drawn on the slide.
	/// </summary>
	[StringLength(120)]
	[Display(Name = "متن دکمه")]
	[WidgetField(WidgetFieldKind.Text, Order = 50)]
	public string? ButtonText { get; set; }

	/// <summary>
	/// Where the slide's image or button points.
	/// </summary>
	[StringLength(2048)]
	[Display(Name = "پیوند")]
	[WidgetField(WidgetFieldKind.Url, Order = 60)]
	public string? Url { get; set; }
}

/// <summary>
/// Settings for the "carousel" built-in widget: a set of images on one row, with navigation.
/// </summary>
public sealed class CarouselSettings : IWidgetCacheTags
{
	/// <summary>
	/// The slides, in the order given.
	/// </summary>
	[Display(Name = "اسلایدها")]
	[WidgetField(WidgetFieldKind.Repeater, Order = 10, ItemLabel = "اسلاید", AddLabel = "افزودن اسلاید", ItemTitleField = "Title", MaxItems = 30)]
	public List<CarouselSlide> Slides { get; set; } = [];

	/// <summary>
	/// How many slides the row shows on a desktop.
	/// </summary>
	[Range(1, 6)]
	[Display(Name = "تعداد نمایش در رایانه")]
	[WidgetField(WidgetFieldKind.Number, Order = 20)]
	public int Columns { get; set; } = 1;

	/// <summary>
	/// How many slides the row shows on a tablet.
	/// </summary>
	[Range(1, 6)]
	[Display(Name = "تعداد نمایش در تبلت")]
	[WidgetField(WidgetFieldKind.Number, Order = 30)]
	public int TabletColumns { get; set; } = 1;

	/// <summary>
	/// How many slides the row shows on a phone.
	/// </summary>
	[Range(1, 4)]
	[Display(Name = "تعداد نمایش در موبایل")]
	[WidgetField(WidgetFieldKind.Number, Order = 40)]
	public int MobileColumns { get; set; } = 1;

	/// <summary>
	/// Every image is cropped to this shape so they all line up. <c>auto</c> keeps each image's own shape.
	/// </summary>
	[RegularExpression("^(auto|1|4x3|3x2|16x9|21x9|3x4)$")]
	[Display(Name = "نسبت تصویر")]
	[WidgetField(WidgetFieldKind.Select, Order = 50, Options = "auto:اصلی|1:مربع|4x3:۴:۳|3x2:۳:۲|16x9:۱۶:۹|21x9:۲۱:۹|3x4:عمودی")]
	public string Ratio { get; set; } = "16x9";

	/// <summary>
	/// Where each slide's heading, text and button are drawn.
	/// </summary>
	[RegularExpression("^(below|overlay|none)$")]
	[Display(Name = "جای متن")]
	[WidgetField(WidgetFieldKind.Select, Order = 60, Options = "below:زیر تصویر|overlay:روی تصویر|none:بدون متن")]
	public string CaptionPlacement { get; set; } = "overlay";

	/// <summary>
	/// The gap between slides, in pixels.
	/// </summary>
	[Range(0, 60)]
	[Display(Name = "فاصلهٔ اسلایدها (px)")]
	[WidgetField(WidgetFieldKind.Number, Order = 70)]
	public int Gap { get; set; } = 16;

	/// <summary>
	/// Shows previous and next arrows.
	/// </summary>
	[Display(Name = "نمایش فلش‌ها")]
	[WidgetField(WidgetFieldKind.Boolean, Order = 80)]
	public bool ShowArrows { get; set; } = true;

	/// <summary>
	/// Shows the dot indicators.
	/// </summary>
	[Display(Name = "نمایش نقطه‌ها")]
	[WidgetField(WidgetFieldKind.Boolean, Order = 90)]
	public bool ShowDots { get; set; } = true;

	/// <summary>
	/// Turns slide-by-slide rotation on.
	/// </summary>
	[Display(Name = "پخش خودکار")]
	[WidgetField(WidgetFieldKind.Boolean, Order = 100)]
	public bool Autoplay { get; set; }

	/// <summary>
	/// How long each slide stays before moving on, in milliseconds.
	/// </summary>
	[Range(2000, 15000)]
	[Display(Name = "فاصلهٔ پخش خودکار (میلی‌ثانیه)")]
	[WidgetField(WidgetFieldKind.Number, Order = 110)]
	public int AutoplayDelayMs { get; set; } = 5000;

	/// <summary>
	/// Stops the autoplay while the pointer is over the carousel.
	/// </summary>
	[Display(Name = "توقف هنگام اشاره")]
	[WidgetField(WidgetFieldKind.Boolean, Order = 120)]
	public bool PauseOnHover { get; set; } = true;

	/// <summary>
	/// The accessible label for the navigation landmark and the live-region slide counter
	/// (shown to people using a screen reader and to search crawlers — it isn't drawn).
	/// </summary>
	[StringLength(120)]
	[Display(Name = "برچسب ناوبری (برای صفحه‌خوان)")]
	[WidgetField(WidgetFieldKind.Text, Order = 130)]
	public string AriaLabel { get; set; } = "اسلایدر";

	/// <summary>
	/// One cache tag per image the carousel shows, on top of the widget's own tag, so a media asset
	/// changing busts a cached page whose carousel references it.
	/// </summary>
	public IReadOnlyList<string> GetCacheTags() =>
		(Slides ?? [])
		.Where(s => s.MediaId is not null)
		.Select(s => $"media:{s.MediaId}")
		.ToList();
}
