/*
 * Settings and view component for a general post list widget. PostListSettings holds filter,
 * ordering, layout and display options, and reports cache tags for the post type and any chosen
 * terms, plus a vary-by key for the page query parameter when pagination is on. The component
 * works out the page number, passes the settings' filters to the first registered provider as a
 * WidgetPostQuery, and hands the settings and the resulting page to its default view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostList;

/// <summary>
/// Not sealed, and GetCacheVaryByKeys is virtual so a subclass can add keys.
/// </summary>
public class PostListSettings : IWidgetCacheTags, IWidgetCacheVaryBy
{
    /// <summary>
    /// Page size, sent as the query's count; validation accepts 1 to 24.
    /// </summary>
    [Range(1, 24)]
    [Display(Name = "تعداد در صفحه")]
    [WidgetField(WidgetFieldKind.Number, Order = 50)]
    public int Count { get; set; } = 6;

    [StringLength(64)]
    [Display(Name = "نوع مطلب")]
    [WidgetField(WidgetFieldKind.PostType, Order = 10)]
    public string? PostType { get; set; }

    [Display(Name = "دسته")]
    [WidgetField(WidgetFieldKind.CategoryTerm, Order = 20)]
    public Guid? CategoryId { get; set; }

    [Display(Name = "برچسب")]
    [WidgetField(WidgetFieldKind.TagTerm, Order = 30)]
    public Guid? TagId { get; set; }

    [Display(Name = "نویسنده")]
    [WidgetField(WidgetFieldKind.PostAuthor, Order = 40)]
    public Guid? AuthorId { get; set; }

    /// <summary>
    /// The pattern matches exactly the four keys listed in Options.
    /// </summary>
    [RegularExpression("^(published|modified|title|comments)$")]
    [Display(Name = "مرتب‌سازی بر اساس")]
    [WidgetField(WidgetFieldKind.Select, Order = 70, Options = "published:تاریخ انتشار|modified:آخرین تغییر|title:عنوان|comments:تعداد دیدگاه")]
    public string OrderBy { get; set; } = "published";

    [Display(Name = "ترتیب نزولی")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 80)]
    public bool Descending { get; set; } = true;

    [Display(Name = "مطالب سنجاق‌شده در ابتدا")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 90)]
    public bool StickyFirst { get; set; } = true;

    [RegularExpression("^(cards|classic|minimal)$")]
    [Display(Name = "پوسته")]
    [WidgetField(WidgetFieldKind.Select, Order = 100, Options = "cards:کارت|classic:کلاسیک|minimal:فهرست مینیمال")]
    public string Skin { get; set; } = "cards";

    /// <summary>
    /// Layout column count, validated to 1 through 6.
    /// </summary>
    [Range(1, 6)]
    [Display(Name = "ستون‌ها")]
    [WidgetField(WidgetFieldKind.Number, Order = 110)]
    public int Columns { get; set; } = 3;

    [RegularExpression("^(top|start|end|none)$")]
    [Display(Name = "جایگاه تصویر")]
    [WidgetField(WidgetFieldKind.Select, Order = 120, Options = "top:بالا|start:راست|end:چپ|none:بدون تصویر")]
    public string ImagePosition { get; set; } = "top";

    [RegularExpression("^(16x9|4x3|1x1|auto)$")]
    [Display(Name = "نسبت تصویر")]
    [WidgetField(WidgetFieldKind.Select, Order = 130, Options = "16x9:۱۶:۹|4x3:۴:۳|1x1:۱:۱|auto:خودکار")]
    public string ImageRatio { get; set; } = "16x9";

    [Display(Name = "نمایش خلاصه")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 140)]
    public bool ShowExcerpt { get; set; } = true;

    /// <summary>
    /// Validation accepts 0 to 100 words; the default is 24.
    /// </summary>
    [Range(0, 100)]
    [Display(Name = "حداکثر واژه خلاصه (صفر یعنی کامل)")]
    [WidgetField(WidgetFieldKind.Number, Order = 150)]
    public int ExcerptWords { get; set; } = 24;

    [Display(Name = "نمایش نویسنده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 160)]
    public bool ShowAuthor { get; set; } = true;

    [Display(Name = "نمایش تاریخ")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 170)]
    public bool ShowDate { get; set; } = true;

    [Display(Name = "نمایش تعداد دیدگاه")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 180)]
    public bool ShowComments { get; set; }

    [Display(Name = "نمایش دسته‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 190)]
    public bool ShowCategories { get; set; } = true;

    [Display(Name = "نمایش برچسب‌ها")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 200)]
    public bool ShowTags { get; set; }

    [Display(Name = "نمایش ادامه مطلب")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 210)]
    public bool ShowReadMore { get; set; } = true;

    [StringLength(80)]
    [Display(Name = "متن ادامه مطلب")]
    [WidgetField(WidgetFieldKind.Text, Order = 220)]
    public string ReadMoreText { get; set; } = "ادامه مطلب";

    /// <summary>
    /// Sent as the last WidgetPostQuery argument; validation allows 0 to 1000.
    /// </summary>
    [Range(0, 1000)]
    [Display(Name = "نادیده گرفتن چند مطلب اول")]
    [WidgetField(WidgetFieldKind.Number, Order = 60)]
    public int Offset { get; set; }

    [Display(Name = "صفحه‌بندی")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 230)]
    public bool Pagination { get; set; }

    /// <summary>
    /// Must start with a letter and stay within 32 letters, digits, underscores or hyphens, since
    /// it is used as a query-string key and inside the vary-by key.
    /// </summary>
    [RegularExpression("^[A-Za-z][A-Za-z0-9_-]{0,31}$")]
    [Display(Name = "کلید صفحه‌بندی")]
    [WidgetField(WidgetFieldKind.Text, Order = 240)]
    public string PageParameter { get; set; } = "postsPage";

    public IReadOnlyList<string> GetCacheTags()
    {
        // Example: PostType "news", CategoryId c and TagId null give ["posts:all", "posts:news",
        // "term:c"]; with PostType null the second entry is also "posts:all".
        return
        [
            "posts:all",
            $"posts:{PostType ?? "all"}",
            .. CategoryId is { } categoryId ? [$"term:{categoryId}"] : Array.Empty<string>(),
            .. TagId is { } tagId ? [$"term:{tagId}"] : Array.Empty<string>()
        ];
    }

    public virtual IReadOnlyList<string> GetCacheVaryByKeys()
    {
        // With Pagination on and the default key this is ["query:postsPage"]; with it off the list
        // is empty, so the page query value plays no part in cache variation.
        return Pagination ? [$"query:{PageParameter}"] : Array.Empty<string>();
    }
}

public sealed record PostListWidgetViewModel(PostListSettings Settings, WidgetPostPage Posts);

[ViewComponent(Name = "post-list")]
[Widget("postList", DisplayName = "مطالب", Category = "content", Icon = "ri-layout-grid-line", SettingsType = typeof(PostListSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostListViewComponent : ViewComponent
{
    /// <summary>
    /// Every registered provider is injected, but only the first one is queried.
    /// </summary>
    private readonly IEnumerable<IWidgetPostProvider> _providers;

    public PostListViewComponent(IEnumerable<IWidgetPostProvider> providers)
    {
        _providers = providers;
    }

    public async Task<IViewComponentResult> InvokeAsync(PostListSettings settings)
    {
        // A null settings object throws ArgumentNullException before any request data is read.
        ArgumentNullException.ThrowIfNull(settings);
        // The query string is read only when Pagination is on, so otherwise the page stays 1
        // whatever the URL says; "?postsPage=0" clamps to 1.
        var page = settings.Pagination && int.TryParse(Request.Query[settings.PageParameter], out var requestedPage) ? Math.Max(1, requestedPage) : 1;
        var provider = _providers.FirstOrDefault();
        // With no provider an empty WidgetPostPage is built from the same page and count, so the
        // view still gets a model.
        var posts = provider is null
            ? new WidgetPostPage([], page, settings.Count, 0)
            : await provider.QueryAsync(new WidgetPostQuery(
                settings.PostType,
                settings.CategoryId,
                settings.TagId,
                settings.AuthorId,
                settings.OrderBy,
                settings.Descending,
                settings.StickyFirst,
                page,
                settings.Count,
                settings.Offset));

        // No view name is given, so the component's default view is resolved by convention.
        return View(new PostListWidgetViewModel(settings, posts));
    }
}
