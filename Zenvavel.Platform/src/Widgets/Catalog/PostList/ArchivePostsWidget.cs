/*
 * Archive-page variant of the post list widget. Its settings turn pagination on under their own
 * query key and add the request path to the cache vary keys, because one widget instance shows
 * different posts on each archive URL. The component starts from the configured filters. When a
 * provider exists and the route's controller is PostArchive, it replaces the post type, category,
 * tag or author with the item named in the route, looking terms and authors up through the
 * provider. It then queries the first provider and renders the shared post-list view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostList;

public sealed class ArchivePostsSettings : PostListSettings
{
    public ArchivePostsSettings()
    {
        // These are constructor defaults, so a new settings object pages by "archivePage" rather
        // than the list's "postsPage", letting both widgets on one page read separate query keys.
        Pagination = true;
        PageParameter = "archivePage";
    }

    public override IReadOnlyList<string> GetCacheVaryByKeys()
    {
        // The path is prepended to the base keys; with Pagination true this yields ["path",
        // "query:archivePage"].
        return ["path", .. base.GetCacheVaryByKeys()];
    }
}

[ViewComponent(Name = "archive-posts")]
[Widget("archivePosts", DisplayName = "مطالب آرشیو", Category = "content", Icon = "ri-archive-line", SettingsType = typeof(ArchivePostsSettings), IsCacheable = true, CacheDurationSeconds = 300)]
public sealed class ArchivePostsViewComponent(IEnumerable<IWidgetPostProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(ArchivePostsSettings settings)
    {
        // Only the first registered provider is used; with none, route overrides are skipped and
        // an empty page is rendered.
        var provider = providers.FirstOrDefault();
        var postType = settings.PostType;
        var categoryId = settings.CategoryId;
        var tagId = settings.TagId;
        var authorId = settings.AuthorId;

        // Route values are compared case-insensitively; on any other controller the configured
        // filters pass through untouched.
        if (provider is not null && string.Equals(RouteData.Values["controller"]?.ToString(), "PostArchive", StringComparison.OrdinalIgnoreCase))
        {
            var action = RouteData.Values["action"]?.ToString();
            if (string.Equals(action, "Type", StringComparison.OrdinalIgnoreCase))
            {
                // A missing postType route value keeps the configured type.
                postType = RouteData.Values["postType"]?.ToString() ?? postType;
            }

            if (string.Equals(action, "Category", StringComparison.OrdinalIgnoreCase))
            {
                var slug = RouteData.Values["slug"]?.ToString();
                // The slug is passed as a search for up to 200 terms, then an exact
                // case-insensitive slug match is picked; if nothing matches, categoryId becomes
                // null and the configured category filter is dropped.
                var terms = await provider.GetTermsAsync("category", slug, 200);
                categoryId = terms.FirstOrDefault(term => string.Equals(term.Slug, slug, StringComparison.OrdinalIgnoreCase))?.Id;
            }

            if (string.Equals(action, "Tag", StringComparison.OrdinalIgnoreCase))
            {
                var slug = RouteData.Values["slug"]?.ToString();
                var terms = await provider.GetTermsAsync("tag", slug, 200);
                tagId = terms.FirstOrDefault(term => string.Equals(term.Slug, slug, StringComparison.OrdinalIgnoreCase))?.Id;
            }

            if (string.Equals(action, "Author", StringComparison.OrdinalIgnoreCase))
            {
                var userName = RouteData.Values["userName"]?.ToString();
                // Same lookup pattern for authors, capped at 100 results and matched by user name;
                // no match clears the author filter.
                var authors = await provider.GetAuthorsAsync(userName, 100);
                authorId = authors.FirstOrDefault(author => string.Equals(author.UserName, userName, StringComparison.OrdinalIgnoreCase))?.Id;
            }
        }

        // Unlike the plain list, the page is read even when Pagination is off; a missing or
        // non-numeric value gives 1, and a value such as -3 is clamped to 1.
        var page = int.TryParse(Request.Query[settings.PageParameter], out var requestedPage) ? Math.Max(1, requestedPage) : 1;
        var posts = provider is null
            ? new WidgetPostPage([], page, settings.Count, 0)
            : await provider.QueryAsync(new WidgetPostQuery(postType, categoryId, tagId, authorId, settings.OrderBy, settings.Descending, settings.StickyFirst, page, settings.Count, settings.Offset));

        // The view is named by full path so this component reuses the post-list markup.
        return View("~/Views/Widgets/post-list/Default.cshtml", new PostListWidgetViewModel(settings, posts));
    }
}
