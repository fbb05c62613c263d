/*
 * Accepts anonymous comment form posts for a content item, checks that a post is open for
 * comments, and hands the submission to the comment service along with the client IP and user
 * agent. It then redirects back to the page. The target is the form's returnUrl when that is
 * local, otherwise the public thread's post URL. The outcome travels through TempData keyed by the
 * content id, so the page can show it after the redirect.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Platform.Features.Posts.Controllers;

/// <summary>
/// Anonymous public comment submission with its own rate limiting policy.
/// </summary>
[AllowAnonymous]
public sealed class PostCommentController : Controller
{
    private readonly PostCommentService _comments;
    private readonly PostContentService _content;

    /// <summary>Creates the POST comment controller.</summary>
    public PostCommentController(PostCommentService comments, PostContentService content)
    {
        _comments = comments;
        _content = content;
    }

    /// <summary>Persists a comment for a published content item.</summary>
    [HttpPost("comments/{contentType}/{contentId:guid}")]
    [EnableRateLimiting("zenvavel-post-comment")]
    [RequestSizeLimit(16 * 1024)]
    public async Task<IActionResult> Submit(
        string contentType,
        Guid contentId,
        [FromForm] PostCommentInput input,
        [FromForm] string? culture,
        [FromForm] string? returnUrl,
        CancellationToken cancellationToken)
    {
        var normalizedType = _comments.NormalizeContentType(contentType);
        // Only the normalized type "post" gets this visibility check in the controller. A hidden,
        // password-locked or closed post yields 404 before anything is submitted.
        if (normalizedType == "post")
        {
            // Comments are only accepted on a visible post that allows them
            // and is not password-protected.
            var content = await _content.BuildAsync(contentId, false, culture, cancellationToken).ConfigureAwait(false);
            if (content is null || content.RequiresPassword || !content.AllowComments)
            {
                return NotFound();
            }
        }

        var result = await _comments.SubmitAsync(
            normalizedType,
            contentId,
            input,
            culture,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            Request.Headers.UserAgent.ToString(),
            cancellationToken).ConfigureAwait(false);

        // The thread is loaded after submitting only to learn the post's public URL for the
        // fallback redirect; a null thread falls through to "/".
        var publicThread = await _comments.BuildPublicAsync(normalizedType, contentId, 1, null, false, cancellationToken).ConfigureAwait(false);
        // Url.IsLocalUrl is false for null, empty or absolute URLs, so returnUrl wins only when it
        // is a local path such as "/blog/hello".
        var safe = Url.IsLocalUrl(returnUrl) ? returnUrl! : publicThread?.PostUrl ?? "/";
        var destination = SiteLink.EnsureUnderSite(Request, safe);

        if (result.IsFailure)
        {
            // The key embeds the id in "N" form (32 hex digits, no hyphens), so only this
            // content's page picks up the message. Failures jump to the "respond" anchor and
            // successes to "comments".
            TempData[$"PostCommentError:{contentId:N}"] = result.Error.Message;
            return LocalRedirect(AppendFragment(destination, "respond"));
        }

        TempData[$"PostCommentNotice:{contentId:N}"] = result.Value!.Message;
        return LocalRedirect(AppendFragment(destination, "comments"));
    }

    /// <summary>Default-language blog comment endpoint.</summary>
    [HttpPost("posts/{contentId:guid}/comments")]
    [EnableRateLimiting("zenvavel-post-comment")]
    [RequestSizeLimit(16 * 1024)]
    public Task<IActionResult> SubmitPost(Guid contentId, [FromForm] PostCommentInput input, [FromForm] string? culture, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => Submit("post", contentId, input, culture, returnUrl, cancellationToken);

    private static string AppendFragment(string url, string fragment)
    {
        // Any existing fragment is dropped and only the part before it is encoded. For example,
        // "/blog/x#top" with "comments" becomes the encoded "/blog/x" plus "#comments".
        var hash = url.IndexOf('#', StringComparison.Ordinal);
        var baseUrl = HeaderSafeUrl.Encode(hash < 0 ? url : url[..hash]);
        return baseUrl + "#" + fragment;
    }
}
