/*
 * Maps the public post URLs to the PostArchive and PostFeed controllers as conventional routes.
 * Each route comes as a pair: a bare pattern, and the same pattern prefixed by a culture segment
 * that must pass the contentCulture constraint. Fixed routes cover the overall list and feed, plus
 * category, tag and author archives and their feeds. One more group of four routes is added for
 * each public post type that has an archive, built from the post type registry.
 */
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Web.Composition;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Zenvavel.Platform.Features.Posts;

/// <summary>
/// The post type registry is read only inside MapEndpoints, so the per-type routes match whatever
/// the registry holds when mapping runs.
/// </summary>
internal sealed class PostEndpointConfigurator(IPostTypeRegistry postTypes) : IEndpointConfigurator
{
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // A null builder throws before any route is added, so a partial route table is never left
        // behind.
        ArgumentNullException.ThrowIfNull(endpoints);

        // Every fixed route below has a "-culture" twin with the same controller and action. Only
        // the {culture:contentCulture} prefix differs, so a change to one pattern must be copied
        // to its twin.
        endpoints.MapControllerRoute(
            name: "zenvavel-posts-all",
            pattern: "posts",
            defaults: new { controller = "PostArchive", action = "All" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-all-culture",
            pattern: "{culture:contentCulture}/posts",
            defaults: new { controller = "PostArchive", action = "All" });

        // The format segment is optional and limited by the regex to rss, atom or json. So "feed"
        // and "feed/json" both reach PostFeed.All, while "feed/xml" matches no route here.
        endpoints.MapControllerRoute(
            name: "zenvavel-posts-feed",
            pattern: "feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "All" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-feed-culture",
            pattern: "{culture:contentCulture}/feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "All" });

        // Feed routes for a taxonomy or author have three or four segments. The archive routes for
        // the same roots have exactly two, so "category/x" and "category/x/feed" never compete for
        // one URL.
        endpoints.MapControllerRoute(
            name: "zenvavel-posts-category-feed",
            pattern: "category/{slug}/feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "Category" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-category-feed-culture",
            pattern: "{culture:contentCulture}/category/{slug}/feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "Category" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-tag-feed",
            pattern: "tag/{slug}/feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "Tag" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-tag-feed-culture",
            pattern: "{culture:contentCulture}/tag/{slug}/feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "Tag" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-author-feed",
            pattern: "author/{userName}/feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "Author" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-author-feed-culture",
            pattern: "{culture:contentCulture}/author/{userName}/feed/{format:regex(^(rss|atom|json)$)?}",
            defaults: new { controller = "PostFeed", action = "Author" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-category",
            pattern: "category/{slug}",
            defaults: new { controller = "PostArchive", action = "Category" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-category-culture",
            pattern: "{culture:contentCulture}/category/{slug}",
            defaults: new { controller = "PostArchive", action = "Category" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-tag",
            pattern: "tag/{slug}",
            defaults: new { controller = "PostArchive", action = "Tag" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-tag-culture",
            pattern: "{culture:contentCulture}/tag/{slug}",
            defaults: new { controller = "PostArchive", action = "Tag" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-author",
            pattern: "author/{userName}",
            defaults: new { controller = "PostArchive", action = "Author" });

        endpoints.MapControllerRoute(
            name: "zenvavel-posts-author-culture",
            pattern: "{culture:contentCulture}/author/{userName}",
            defaults: new { controller = "PostArchive", action = "Author" });

        // Only descriptors that are both public and have an archive get routes. This is the same
        // filter PostReservedPathProvider uses to reserve their paths.
        foreach (var descriptor in postTypes.All.Where(static item => item.IsPublic && item.HasArchive))
        {
            // In these interpolated strings, doubled braces give literal route tokens while
            // ArchiveSlug is inserted as text. For the core "article" type with slug "articles",
            // the route is named "zenvavel-posts-feed-article" with pattern
            // "articles/feed/{format:regex(^(rss|atom|json)$)?}". The postType default hands
            // "article" to PostFeed.Type.
            endpoints.MapControllerRoute(
                name: $"zenvavel-posts-feed-{descriptor.SystemName}",
                pattern: $"{descriptor.ArchiveSlug}/feed/{{format:regex(^(rss|atom|json)$)?}}",
                defaults: new { controller = "PostFeed", action = "Type", postType = descriptor.SystemName });

            endpoints.MapControllerRoute(
                name: $"zenvavel-posts-feed-{descriptor.SystemName}-culture",
                pattern: $"{{culture:contentCulture}}/{descriptor.ArchiveSlug}/feed/{{format:regex(^(rss|atom|json)$)?}}",
                defaults: new { controller = "PostFeed", action = "Type", postType = descriptor.SystemName });

            // The archive pattern is the bare slug, so a slug containing route syntax would be
            // read as a template. Route names depend on SystemName, so each name here is unique
            // only when SystemName is.
            endpoints.MapControllerRoute(
                name: $"zenvavel-posts-archive-{descriptor.SystemName}",
                pattern: descriptor.ArchiveSlug,
                defaults: new { controller = "PostArchive", action = "Type", postType = descriptor.SystemName });

            endpoints.MapControllerRoute(
                name: $"zenvavel-posts-archive-{descriptor.SystemName}-culture",
                pattern: $"{{culture:contentCulture}}/{descriptor.ArchiveSlug}",
                defaults: new { controller = "PostArchive", action = "Type", postType = descriptor.SystemName });
        }
    }
}
