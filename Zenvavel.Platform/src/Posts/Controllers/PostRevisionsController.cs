/*
 * Serves the admin screens and AJAX endpoints for a post translation's saved revisions and its
 * autosave draft. Revision actions call PostRevisionService, set a TempData message and redirect,
 * either back to the revision list or, after a restore, to the post editor. Autosave actions call
 * PostAutosaveService and answer through the Ajax helpers with a message and an HTTP status.
 * Successful restore, delete and clear actions are recorded through IActivityLogger.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Platform.Features.Posts.Controllers;

/// <summary>
/// Each action is nested under the post's route id and requires the same content.posts.manage
/// permission.
/// </summary>
[Area("Admin")]
[Route("admin/posts/{postId:guid}")]
public sealed class PostRevisionsController(
    PostRevisionService revisions,
    PostAutosaveService autosaves,
    IActivityLogger activityLogger) : Controller
{
    /// <summary>
    /// Byte limit on the autosave request body, applied through RequestSizeLimit on that action
    /// alone.
    /// </summary>
    private const int MaxRequestBytes = 8256000;

    [HttpGet("revisions")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> Index(Guid postId, [FromQuery] Guid translationId, [FromQuery] Guid? from, [FromQuery] Guid? to, CancellationToken cancellationToken)
    {
        // A null from or to is passed through unchanged, and a null model from the service becomes
        // a 404.
        var model = await revisions.GetModelAsync(postId, translationId, from, to, cancellationToken);
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("revisions/{revisionId:guid}/restore")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> Restore(Guid postId, Guid revisionId, [FromForm] Guid translationId, [FromForm] string? lang, [FromForm] string? rowVersion, CancellationToken cancellationToken)
    {
        // The posted rowVersion goes to the service together with the ids.
        var result = await revisions.RestoreAsync(postId, translationId, revisionId, rowVersion, cancellationToken);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
            // The failure redirect keeps translationId and lang so the revision list reopens on
            // the same translation.
            return RedirectToAction(nameof(Index), new { postId, translationId, lang });
        }
        // The activity entry is written only after a successful restore.
        await activityLogger.LogAsync("post.revision_restored", "Post", postId.ToString(), $"Revision={revisionId}", cancellationToken);
        TempData["Success"] = "نسخهٔ انتخاب‌شده بازیابی شد؛ وضعیت انتشار و اطلاعات امنیتی تغییر نکرد.";
        // lang is escaped before it goes into the query string, so "en US" becomes
        // "?lang=en%20US".
        return string.IsNullOrWhiteSpace(lang) ? Redirect($"~/admin/posts/{postId}") : Redirect($"~/admin/posts/{postId}?lang={Uri.EscapeDataString(lang)}");
    }

    [HttpPost("revisions/{revisionId:guid}/delete")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> Delete(Guid postId, Guid revisionId, [FromForm] Guid translationId, [FromForm] string? lang, CancellationToken cancellationToken)
    {
        // The service receives only translationId and revisionId, and postId is used for the log
        // entry.
        var result = await revisions.DeleteAsync(translationId, revisionId, cancellationToken);
        if (result.IsFailure) TempData["Error"] = result.Error.Message;
        else { await activityLogger.LogAsync("post.revision_deleted", "Post", postId.ToString(), $"Revision={revisionId}", cancellationToken); TempData["Success"] = "نسخه حذف شد."; }
        // The redirect to the list happens whether the delete worked or failed.
        return RedirectToAction(nameof(Index), new { postId, translationId, lang });
    }

    [HttpPost("revisions/clear")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> Clear(Guid postId, [FromForm] Guid translationId, [FromForm] string? lang, CancellationToken cancellationToken)
    {
        // The model is loaded first so an unknown post or translation returns 404 before any
        // revision is removed.
        var model = await revisions.GetModelAsync(postId, translationId, null, null, cancellationToken);
        if (model is null) return NotFound();
        var removed = await revisions.ClearAsync(translationId, cancellationToken);
        // The log entry is written even when removed is zero, and only the chosen message differs.
        await activityLogger.LogAsync("post.revisions_cleared", "Post", postId.ToString(), $"Removed={removed}", cancellationToken);
        TempData["Success"] = removed > 0 ? "تاریخچهٔ نسخه‌ها پاک شد." : "نسخه‌ای برای حذف وجود نداشت.";
        return RedirectToAction(nameof(Index), new { postId, translationId, lang });
    }

    [HttpPost("autosave")]
    [RequirePermission("content.posts.manage")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Autosave(Guid postId, PostAutosaveInput input, CancellationToken cancellationToken)
    {
        // The post id in the route must match the Id in the body, otherwise the request is
        // rejected with 400.
        if (postId != input.Id) return BadRequest();
        if (!ModelState.IsValid) return this.AjaxValidationFailure("ذخیرهٔ خودکار به‌دلیل دادهٔ نامعتبر انجام نشد.");
        var result = await autosaves.SaveAsync(input, cancellationToken);
        // The concurrency-conflict error code maps to 409, and every other service failure maps to
        // 422.
        if (result.IsFailure) return this.AjaxFailure(result.Error.Message, result.Error.Code == "post.concurrency_conflict" ? 409 : 422);
        // An unchanged save returns an empty message but still includes UpdatedOnUtc and the
        // Unchanged flag.
        return this.AjaxSuccess(result.Value.Unchanged ? string.Empty : "نسخهٔ خودکار ذخیره شد.", new { UpdatedOnUtc = result.Value.UpdatedOnUtc, result.Value.Unchanged });
    }

    [HttpGet("autosave")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> GetAutosave(Guid postId, CancellationToken cancellationToken)
    {
        // translationId is parsed from the raw query, so a missing or malformed value gives 400.
        if (!Guid.TryParse(Request.Query["translationId"], out var translationId)) return BadRequest();
        var item = await autosaves.GetAsync(postId, translationId, cancellationToken);
        return item is null ? this.AjaxFailure("نسخهٔ خودکاری برای بازیابی وجود ندارد.", StatusCodes.Status404NotFound) : this.AjaxSuccess("نسخهٔ خودکار آمادهٔ بازیابی است.", item);
    }

    [HttpPost("autosave/discard")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> DiscardAutosave(Guid postId, [FromQuery] Guid translationId, CancellationToken cancellationToken)
    {
        // The lookup comes first so a missing draft returns 404 instead of calling DiscardAsync.
        var item = await autosaves.GetAsync(postId, translationId, cancellationToken);
        if (item is null) return this.AjaxFailure("نسخهٔ خودکار یافت نشد.", StatusCodes.Status404NotFound);
        await autosaves.DiscardAsync(translationId, cancellationToken);
        return this.AjaxSuccess("نسخهٔ خودکار کنار گذاشته شد.");
    }
}
