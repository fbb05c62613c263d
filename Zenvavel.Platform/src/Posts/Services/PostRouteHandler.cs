/*
 * Builds the render result for a post route: it fetches the view model from PostContentService,
 * returns null when none exists, and otherwise pairs it with the ContentPost view and a cache
 * profile.
 */
using Zenvavel.Framework.Web.Content;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>Content-route handler for published posts.</summary>
internal sealed class PostRouteHandler : IContentRouteHandler
{
    public const string ContentPostView = "ContentPost";

    private PostContentService content;

    public PostRouteHandler(PostContentService content) => this.content = content;

    public string EntityType => "post";

    public async Task<ContentRenderResult?> BuildAsync(Guid entityId, bool preview,
        CancellationToken cancellationToken = default)
    {
        var vm = await this.content.BuildAsync(entityId, preview, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (vm is null)
        {
            return null;
        }

        var tags = new List<string>
        {
            $"post:{entityId}", $"posts:{vm.PostType}", "post-discussion", "seo:settings", "site:metadata",
        };
        // Each category and tag adds one term:{id} tag, so a post with two categories and one tag
        // ends with eight tags in all.
        tags.AddRange(vm.Categories.Concat(vm.Tags).Select(term => $"term:{term.Id}"));

        return new ContentRenderResult(
            ContentPostView,
            vm,
            new ContentCacheProfile(vm.CanCache, tags.AsReadOnly()));
    }
}
