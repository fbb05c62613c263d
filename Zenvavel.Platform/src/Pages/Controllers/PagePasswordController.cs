/*
 * Handles the password form for protected pages. A correct password redirects to the caller's
 * return URL, and a wrong one stores the error in TempData and sends the visitor back to the
 * page's public URL. Requests are rate-limited and capped at 8 KB.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Platform.Features.Pages.Controllers;

[AllowAnonymous]
public sealed class PagePasswordController : Controller
{
    private readonly PagePasswordAccessService access;
    private readonly PageContentService content;

    public PagePasswordController(PagePasswordAccessService access, PageContentService content)
    {
        this.access = access;
        this.content = content;
    }

    [HttpPost("pages/access/{id:guid}")]
    [EnableRateLimiting("zenvavel-post-password")]
    [RequestSizeLimit(8 * 1024)]
    public async Task<IActionResult> Unlock(Guid id, [FromForm] string password, [FromForm] string? returnUrl, CancellationToken cancellationToken)
    {
        var result = await access.VerifyAndGrantAsync(id, password, cancellationToken).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            // A null returnUrl, or one that Url.IsLocalUrl rejects, is replaced by "/", which
            // keeps the redirect on this site.
            return LocalRedirect(HeaderSafeUrl.Encode(Request.EnsureUnderSite(Url.IsLocalUrl(returnUrl) ? returnUrl : "/")));
        }

        // On failure the page is rebuilt only to check that it exists and still requires a
        // password; if not, the caller gets a 404 instead of the error message.
        var page = await content.BuildAsync(id, false, false, cancellationToken).ConfigureAwait(false);
        if (page is null || !page.RequiresPassword)
        {
            return NotFound();
        }

        // The key embeds the page id in N format (32 hex digits, no hyphens), so errors for
        // different pages never share a TempData slot.
        TempData[$"PagePasswordError:{id:N}"] = result.Error.Message;
        return LocalRedirect(HeaderSafeUrl.Encode(Request.EnsureUnderSite(page.PublicUrl)));
    }
}
