/*
 * Serves a page's stored custom CSS or JavaScript as a standalone asset over two anonymous GET
 * routes that share one helper. The helper loads only the page status and the requested column.
 * Missing or empty content and unpublished pages the caller may not manage all return the same
 * 404, and the cache header depends on whether the URL carries a v query key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Controllers;

[AllowAnonymous]
[Route("page-assets")]
public sealed class PageAssetsController : Controller
{
    private readonly PlatformDbContext dbContext;
    private readonly IPermissionChecker permissionChecker;

    public PageAssetsController(PlatformDbContext dbContext, IPermissionChecker permissionChecker)
    {
        this.dbContext = dbContext;
        this.permissionChecker = permissionChecker;
    }

    [HttpGet("{id:guid}/styles.css")]
    public Task<IActionResult> Styles(Guid id, CancellationToken cancellationToken) =>
        ServeAsync(id, true, "text/css; charset=utf-8", cancellationToken);

    [HttpGet("{id:guid}/scripts.js")]
    public Task<IActionResult> Scripts(Guid id, CancellationToken cancellationToken) =>
        ServeAsync(id, false, "text/javascript; charset=utf-8", cancellationToken);

    private async Task<IActionResult> ServeAsync(
        Guid id,
        bool css,
        string contentType,
        CancellationToken cancellationToken)
    {
        // Projects only Status and the one column picked by the css flag, so the other script body
        // is never read from the database.
        var page = await dbContext.Set<Page>().AsNoTracking().Where(p => p.Id == id)
            .Select(p => new { p.Status, Content = css ? p.CustomCss : p.CustomJs })
            .FirstOrDefaultAsync(cancellationToken);
        if (page is null || string.IsNullOrEmpty(page.Content))
        {
            return NotFound();
        }

        // An unpublished page is served only to callers granted content.pages.manage, and a denial
        // returns 404 rather than 403, the same answer as a page that does not exist.
        var allowed = page.Status == PageStatus.Published || await permissionChecker.IsGrantedAsync(
            "content.pages.manage",
            cancellationToken);
        if (!allowed)
        {
            return NotFound();
        }

        // Any v key, whatever its value (for example ?v=abc), is treated as a versioned URL and
        // cached for one year as immutable; without it clients must revalidate every time.
        Response.Headers.CacheControl = Request.Query.ContainsKey("v") ? "public,max-age=31536000,immutable" : "no-cache";
        return Content(page.Content, contentType);
    }
}
