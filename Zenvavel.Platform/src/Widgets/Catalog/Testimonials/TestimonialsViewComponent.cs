/*
 * Defines the form-bound settings of a testimonials block and the view component that renders
 * them. The attributes drive both validation and the editor form; the repeater on the settings
 * allows at most 30 items. At render time the component gathers the media ids the items reference
 * and resolves them in one batch through the first registered media provider. It then hands the
 * settings and the resolved assets to the view together in one view model. GetCacheTags reports
 * the same media ids as tags.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Testimonials;

/// <summary>One testimonial. The face, when there is one, is a media item.</summary>
public sealed class TestimonialItem
{
    /// <summary>
    /// Text is the only required field. Name, Role, MediaId and Rating may all be left empty or
    /// zero.
    /// </summary>
    [Required]
    [StringLength(1200)]
    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.MultilineText, Order = 10, Rows = 4)]
    public string Text { get; set; } = string.Empty;

    [StringLength(120)]
    [Display(Name = "نام")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string? Name { get; set; }

    [StringLength(160)]
    [Display(Name = "سمت یا توضیح")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string? Role { get; set; }

    [Display(Name = "تصویر")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 40)]
    public Guid? MediaId { get; set; }

    /// <summary>
    /// The range is inclusive, so 0 through 5 all validate, and the default of 0 is itself a valid
    /// value.
    /// </summary>
    [Range(0, 5)]
    [Display(Name = "امتیاز (۰ تا ۵، ۰ = بدون امتیاز)")]
    [WidgetField(WidgetFieldKind.Number, Order = 50)]
    public int Rating { get; set; }
}

/// <summary>Settings of the testimonials widget.</summary>
public sealed class TestimonialsSettings : IWidgetCacheTags
{
    [Display(Name = "نظرها")]
    [WidgetField(WidgetFieldKind.Repeater, Order = 10, ItemLabel = "نظر", AddLabel = "افزودن نظر", ItemTitleField = nameof(TestimonialItem.Name), MaxItems = 30)]
    public List<TestimonialItem> Items { get; set; } = [];

    /// <summary>
    /// The anchors force an exact, case-sensitive match. "grid" passes, while "Grid" or "grid2"
    /// fail validation.
    /// </summary>
    [RegularExpression("^(grid|carousel)$")]
    [Display(Name = "چیدمان")]
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "grid:شبکه‌ای|carousel:کاروسل")]
    public string Layout { get; set; } = "grid";

    /// <summary>
    /// The range is inclusive: 1 to 4 columns are allowed, with 3 as the default.
    /// </summary>
    [Range(1, 4)]
    [Display(Name = "تعداد ستون")]
    [WidgetField(WidgetFieldKind.Number, Order = 30)]
    public int Columns { get; set; } = 3;

    [RegularExpression("^(card|bubble|plain|bordered)$")]
    [Display(Name = "ظاهر")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "card:کارتی|bubble:حبابی|plain:ساده|bordered:کادردار")]
    public string Variant { get; set; } = "card";

    [RegularExpression("^(top|bottom)$")]
    [Display(Name = "جای مشخصات گوینده")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "top:بالای متن|bottom:زیر متن")]
    public string AuthorPosition { get; set; } = "bottom";

    [RegularExpression("^(start|center)$")]
    [Display(Name = "تراز")]
    [WidgetField(WidgetFieldKind.Select, Order = 60, Options = "start:راست|center:وسط")]
    public string Alignment { get; set; } = "start";

    [Display(Name = "نمایش نشان گیومه")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool ShowQuoteMark { get; set; } = true;

    [Display(Name = "پخش خودکار (در حالت کاروسل)")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 80)]
    public bool Autoplay { get; set; }

    /// <summary>
    /// A null list yields no tags, and items without a MediaId are skipped. No de-duplication
    /// happens here: items with ids A, none, A produce ["media:A", "media:A"].
    /// </summary>
    public IReadOnlyList<string> GetCacheTags()
        => [.. (Items ?? []).Where(i => i.MediaId is not null).Select(i => $"media:{i.MediaId}")];
}

/// <summary>What the view needs on top of the settings: the faces, already resolved.</summary>
public sealed record TestimonialsViewModel(
    TestimonialsSettings Settings,
    IReadOnlyDictionary<Guid, WidgetMediaAsset> Assets);

/// <summary>
/// The testimonials block: short remarks from the site's own customers.
/// </summary>
[ViewComponent(Name = "testimonials")]
[Widget("testimonials", DisplayName = "نظر مشتریان", Category = "general", Icon = "ri-chat-quote-line",
    SettingsType = typeof(TestimonialsSettings),
    SettingsProcessorType = typeof(Services.TestimonialsSettingsProcessor),
    IsCacheable = true)]
public sealed class TestimonialsViewComponent : ViewComponent
{
    /// <summary>
    /// Every registered provider is injected, but only the first one is ever queried.
    /// </summary>
    private readonly IEnumerable<IWidgetMediaProvider> _providers;

    public TestimonialsViewComponent(IEnumerable<IWidgetMediaProvider> providers) => _providers = providers;

    public async Task<IViewComponentResult> InvokeAsync(TestimonialsSettings settings)
    {
        // A null settings object throws here rather than falling back to defaults.
        ArgumentNullException.ThrowIfNull(settings);

        // OfType<Guid> drops the null MediaIds. Distinct ensures each image is requested once: ids
        // A, null, A become [A].
        var ids = (settings.Items ?? []).Select(item => item.MediaId).OfType<Guid>().Distinct().ToList();
        var provider = _providers.FirstOrDefault();
        // When no provider is registered or no item has an image, the provider is never called. In
        // that case the view model still receives an empty, non-null dictionary.
        var assets = provider is null || ids.Count == 0
            ? new Dictionary<Guid, WidgetMediaAsset>()
            : await provider.FindManyAsync(ids);

        return View(new TestimonialsViewModel(settings, assets));
    }
}
