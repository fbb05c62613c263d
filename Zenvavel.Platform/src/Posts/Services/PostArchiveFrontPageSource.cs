/*
 * Builds the front page's latest-posts section by asking PostArchiveService for an archive model
 * from the context's title and canonical path, then handing it to the PostArchive view with cache
 * metadata.
 */
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Web.Content;

namespace Zenvavel.Platform.Features.Posts.Services;

internal sealed class PostArchiveFrontPageSource : IFrontPageSource
{
    private readonly PostArchiveService archives;

    public PostArchiveFrontPageSource(PostArchiveService archives)
    {
        this.archives = archives;
    }

    public string Key => "posts.latest";

    public string DisplayName => "آخرین مطالب";

    public async Task<ContentRenderResult> BuildAsync(FrontPageRenderContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        PostArchiveViewModel model = await archives
            .BuildAllAsync(null, 1, context.Title, context.CanonicalPath, cancellationToken)
            .ConfigureAwait(false);
        // Adds one "posts:" key per post type in the items, compared case-insensitively, so types
        // "News" and "news" give a single key.
        IReadOnlyList<string> dependencies =
        [
            "posts:all",
            "seo:settings",
            "site:metadata",
            .. model.Items
                .Select(item => "posts:" + item.PostType)
                .Distinct(StringComparer.OrdinalIgnoreCase)
        ];

        // The first cache-profile argument is true only when no item is private; with an empty
        // item list, All returns true.
        return new ContentRenderResult(
            ViewName: "PostArchive",
            Model: model,
            CacheProfile: new ContentCacheProfile(model.Items.All(item => !item.IsPrivate), dependencies));
    }
}
