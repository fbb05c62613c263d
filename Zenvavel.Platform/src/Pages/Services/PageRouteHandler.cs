/*
 * Turns a routed "page" entity into a render result by asking the page content service for a
 * model, then pairing it with the ContentPage view and a cache profile taken from the model.
 */
using Zenvavel.Framework.Web.Content;

namespace Zenvavel.Platform.Features.Pages.Services;

internal sealed class PageRouteHandler : IContentRouteHandler
{
    private PageContentService _content;
    public const string ContentPageView = "ContentPage";
    public PageRouteHandler(PageContentService content)
        => _content = content;

    public string EntityType => "page";

    public async Task<ContentRenderResult?> BuildAsync(Guid entityId, bool preview,
        CancellationToken cancellationToken = default)
    {
        var model = await _content.BuildAsync(entityId, preview, false, cancellationToken)
            .ConfigureAwait(false);
        // When the content service finds no model, null is returned, so no view or cache profile
        // is built.
        if (model is null) return null;
        return new ContentRenderResult(ContentPageView, model,
            new ContentCacheProfile(model.IsFullyCacheable, model.CacheTags));
    }
}
