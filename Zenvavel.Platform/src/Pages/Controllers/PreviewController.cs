/*
 * Renders a page preview in the ContentPage view for users with the page-manage permission. It is
 * reachable at preview/page/{id} or under a content-culture prefix.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Platform.Features.Pages.Controllers;

[Route("preview")]
public sealed class PreviewController : Controller
{
    private readonly PageContentService _content;

    public PreviewController(PageContentService content) => _content = content;

    [HttpGet("page/{id:guid}")]
    [HttpGet("~/{culture:contentCulture}/preview/page/{id:guid}")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> Page(
        Guid id,
        [FromQuery] Guid? translationId,
        [FromQuery] bool builder,
        CancellationToken cancellationToken)
    {
        // A translationId builds that translation, otherwise the page is built by id. builder is
        // passed through unchanged, and a null model becomes a 404.
        var model = translationId is { } tid
            ? await _content.BuildTranslationAsync(id, tid, true, builder, cancellationToken)
            : await _content.BuildAsync(id, true, builder, cancellationToken);
        return model is null ? NotFound() : View("ContentPage", model);
    }
}
