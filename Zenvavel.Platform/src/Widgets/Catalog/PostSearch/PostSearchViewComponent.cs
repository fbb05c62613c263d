using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostSearch;

/// <summary>What the view needs: the settings, the archive the form sends to and the current search.</summary>
public sealed record PostSearchViewModel(PostSearchSettings Settings, string Action, string? Query);

/// <summary>
/// Renders a search box that sends "s" to the posts archive, the query PostArchiveController reads,
/// with the current search filled in.
/// </summary>
[ViewComponent(Name = "post-search")]
[Widget("postSearch", DisplayName = "جست‌وجوی مطالب", Category = "content", Icon = "ri-file-search-line",
    SettingsType = typeof(PostSearchSettings))]
public sealed class PostSearchViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(PostSearchSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The culture segment, when the page has one, keeps the search in the page's language.
        var culture = RouteData.Values["culture"] as string;
        var action = string.IsNullOrEmpty(culture) ? "/posts" : $"/{culture}/posts";
        var query = HttpContext.Request.Query["s"].ToString();
        return View(new PostSearchViewModel(settings, action, query.Length == 0 ? null : query));
    }
}
