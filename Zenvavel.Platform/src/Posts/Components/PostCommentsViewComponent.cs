/*
 * Renders the public comment thread for one post by reading the comment page from the query
 * string, taking a one-time message from TempData and asking PostCommentService for the page
 * model. An error entry keyed by the post id takes precedence over a notice entry, and its
 * presence marks the model as rejected. If the replyTo query id matches a comment anywhere in the
 * nested tree, a copy of the model with reply fields set is rendered instead.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Platform.Features.Posts.Components;

/// <summary>
/// Embeds the comment thread on a public detail page.
/// </summary>
[ViewComponent(Name = "post-comments")]
public sealed class PostCommentsViewComponent : ViewComponent
{
    private readonly PostCommentService _comments;

    public PostCommentsViewComponent(PostCommentService comments) => _comments = comments;

    public async Task<IViewComponentResult> InvokeAsync(Guid postId, string? contentType = null)
    {
        // A missing or non-numeric commentPage falls back to 1. Any parsed integer, including zero
        // or a negative value, is passed to the service unchanged.
        var page = int.TryParse((string?)Request.Query["commentPage"], out var parsed) ? parsed : 1;
        var rejectedKey = $"PostCommentError:{postId:N}";
        var notice = TempData[rejectedKey] as string;
        // rejected is true only when the error entry exists. The notice entry is read only when
        // there is no error entry.
        var rejected = notice is not null;
        if (notice is null)
        {
            var noticeKey = $"PostCommentNotice:{postId:N}";
            notice = TempData[noticeKey] as string;
        }

        var model = await _comments.BuildPublicAsync(
            contentType ?? "post", postId, page, notice, rejected,
            HttpContext.RequestAborted).ConfigureAwait(false);
        if (model is null)
        {
            // When the service returns no model, the component renders nothing in place of the
            // thread.
            return Content(string.Empty);
        }

        // A valid replyTo switches the thread into reply mode for that comment.
        if (Guid.TryParse((string?)Request.Query["replyTo"], out var replyTo)
            && Find(model.Items, replyTo) is { } parent)
        {
            model = model with
            {
                ReplyToId = parent.Id,
                ReplyToAuthor = parent.AuthorDisplayName
            };
        }

        return View(model);
    }

    private static global::Zenvavel.Framework.Core.Content.PostCommentPublicItem? Find(
        IReadOnlyList<global::Zenvavel.Framework.Core.Content.PostCommentPublicItem> items, Guid id)
    {
        foreach (var item in items)
        {
            if (item.Id == id)
            {
                return item;
            }

            // The search is depth-first through Children, so a reply id found at any nesting depth
            // still enables reply mode.
            if (Find(item.Children, id) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }
}
