/*
 * Defines the post-element widgets as view components, each rendering one part of a selected post
 * or the whole post. Each InvokeAsync takes its own settings type and asks PostElementSource for
 * the post named by settings.PostId. It then passes the settings and the possibly null detail to
 * its default view through PostElementViewModel. The Widget attribute ties a widget key to a
 * settings type and cache behaviour, while the ViewComponent name is the name used to invoke the
 * component. All widgets here cache for 300 seconds except the comments and single-post widgets,
 * which are marked not cacheable.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

/// <summary>
/// Two names are in play: "post-title" is the view component name and "postTitle" the widget key.
/// The Widget attribute links that key to PostTitleSettings and allows caching for 300 seconds.
/// </summary>
[ViewComponent(Name = "post-title")]
[Widget("postTitle", DisplayName = "عنوان مطلب", Category = "content", Icon = "ri-heading", SettingsType = typeof(PostTitleSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostTitleViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostTitleSettings settings)
    {
        // The bound settings go through unchanged as the model. detail is null when there is no
        // provider or no usable id, or when the provider finds nothing, and the view receives it
        // as is.
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostTitleSettings>(model, detail));
    }
}

[ViewComponent(Name = "post-excerpt")]
[Widget("postExcerpt", DisplayName = "خلاصه مطلب", Category = "content", Icon = "ri-file-text-line", SettingsType = typeof(PostExcerptSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostExcerptViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostExcerptSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostExcerptSettings>(model, detail));
    }
}

/// <summary>
/// Invoked as "post-content", even though the class name ends in WidgetViewComponent.
/// </summary>
[ViewComponent(Name = "post-content")]
[Widget("postContent", DisplayName = "محتوای مطلب", Category = "content", Icon = "ri-align-right", SettingsType = typeof(PostContentSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostContentWidgetViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostContentSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostContentSettings>(model, detail));
    }
}

[ViewComponent(Name = "post-featured-image")]
[Widget("postFeaturedImage", DisplayName = "تصویر شاخص مطلب", Category = "content", Icon = "ri-image-line", SettingsType = typeof(PostFeaturedImageSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostFeaturedImageViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostFeaturedImageSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostFeaturedImageSettings>(model, detail));
    }
}

[ViewComponent(Name = "post-info")]
[Widget("postInfo", DisplayName = "اطلاعات مطلب", Category = "content", Icon = "ri-information-line", SettingsType = typeof(PostInfoSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostInfoViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostInfoSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostInfoSettings>(model, detail));
    }
}

[ViewComponent(Name = "post-author-box")]
[Widget("postAuthorBox", DisplayName = "باکس نویسنده", Category = "content", Icon = "ri-user-star-line", SettingsType = typeof(PostAuthorBoxSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostAuthorBoxViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostAuthorBoxSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostAuthorBoxSettings>(model, detail));
    }
}

[ViewComponent(Name = "post-navigation")]
[Widget("postNavigation", DisplayName = "ناوبری مطالب", Category = "content", Icon = "ri-arrow-left-right-line", SettingsType = typeof(PostNavigationSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostNavigationViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostNavigationSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostNavigationSettings>(model, detail));
    }
}

/// <summary>
/// This widget and single-post set IsCacheable to false and give no CacheDurationSeconds, unlike
/// the other widgets in this file.
/// </summary>
[ViewComponent(Name = "post-comments-widget")]
[Widget("postComments", DisplayName = "دیدگاه‌های مطلب", Category = "content", Icon = "ri-chat-3-line", SettingsType = typeof(PostCommentsSettings), IsCacheable = false)]
public sealed class PostCommentsWidgetViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostCommentsSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostCommentsSettings>(model, detail));
    }
}

[ViewComponent(Name = "post-terms")]
[Widget("postTerms", DisplayName = "دسته/برچسب مطلب", Category = "content", Icon = "ri-price-tag-3-line", SettingsType = typeof(PostTermsSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class PostTermsViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(PostTermsSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<PostTermsSettings>(model, detail));
    }
}

/// <summary>
/// Receives the same post detail as the single-part widgets; SinglePostSettings carries one flag
/// for each part it can show.
/// </summary>
[ViewComponent(Name = "single-post")]
[Widget("singlePost", DisplayName = "نمایش کامل مطلب", Category = "content", Icon = "ri-article-line", SettingsType = typeof(SinglePostSettings), IsCacheable = false)]
public sealed class SinglePostViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(SinglePostSettings settings)
    {
        var model = settings; var detail = await PostElementSource.FindAsync(providers, settings.PostId);
        return View(new PostElementViewModel<SinglePostSettings>(model, detail));
    }
}

/// <summary>
/// A shared lookup used by every widget in this file, so all of them resolve posts the same way.
/// </summary>
internal static class PostElementSource
{
    /// <summary>
    /// Only the first registered IWidgetPostProvider is asked, and later ones are ignored. The
    /// lookup is skipped, returning an already completed task with null, when no provider is
    /// registered, postId is null, or postId is Guid.Empty. For example, a widget whose PostId is
    /// still null gets a null detail without any provider being called.
    /// </summary>
    public static Task<WidgetPostDetail?> FindAsync(IEnumerable<IWidgetPostProvider> providers, Guid? postId)
        => providers.FirstOrDefault() is { } provider && postId is { } id && id != Guid.Empty
            ? provider.FindAsync(id)
            : Task.FromResult<WidgetPostDetail?>(null);
}
