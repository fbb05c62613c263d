/*
 * Checks a submitted password for a protected post and, on success, redirects to the local
 * returnUrl or "/". On failure it reloads the post to find its public URL, stores the error in
 * TempData keyed by the post id, and redirects there. It answers 404 instead when the post is
 * missing or does not require a password.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Platform.Features.Posts.Controllers;

/// <summary>
/// Unique password-entry endpoint with a password-mode-specific rate policy.
/// </summary>
[AllowAnonymous]
public sealed class PostPasswordController : Controller
{
    private readonly PostPasswordAccessService _access;
    private readonly PostContentService _content;

    /// <summary>Creates the password-access controller.</summary>
    public PostPasswordController(PostPasswordAccessService access, PostContentService content)
    {
        _access = access;
        _content = content;
    }

    /// <summary>Attempts to unlock one password-protected post.</summary>
    [HttpPost("posts/access/{id:guid}")]
    [EnableRateLimiting("zenvavel-post-password")]
    [RequestSizeLimit(8 * 1024)]
    public async Task<IActionResult> Unlock(Guid id, [FromForm] string? password, [FromForm] string? culture, [FromForm] string? returnUrl, CancellationToken cancellationToken)
    {
        var result = await _access.VerifyAndGrantAsync(id, password, cancellationToken).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            // A non-local or missing returnUrl falls back to the site root. The target is kept
            // under the site path and then header-encoded as a whole.
            var safe = Url.IsLocalUrl(returnUrl) ? returnUrl! : "/";
            return LocalRedirect(Zenvavel.Framework.Web.Content.HeaderSafeUrl.Encode(Zenvavel.Framework.Web.Ui.SiteLink.EnsureUnderSite(Request, safe)));
        }

        // Content is loaded only on failure, both to rule out unknown or unprotected posts and to
        // find where to send the user back.
        var content = await _content.BuildAsync(id, false, culture, cancellationToken).ConfigureAwait(false);
        if (content is null || !content.RequiresPassword)
        {
            return NotFound();
        }

        TempData[$"PostPasswordError:{id:N}"] = result.Error.Message;
        return LocalRedirect(Zenvavel.Framework.Web.Content.HeaderSafeUrl.Encode(Zenvavel.Framework.Web.Ui.SiteLink.EnsureUnderSite(Request, content.PublicUrl)));
    }
}
