/*
 * Serves the admin endpoints for a page translation's revision history and its autosave draft, all
 * under admin/pages/{pageId}. The form posts that restore, delete or clear revisions call
 * PageRevisionService, write an activity entry once the change goes through, and put the outcome
 * in TempData under Error or Success before redirecting. The autosave endpoints call
 * PageAutosaveService and answer through the Ajax result helpers instead, returning 404 when no
 * draft exists. Every action requires the content.pages.manage permission.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Platform.Features.Pages.Controllers;

/// <summary>
/// The guid constraint in the route prefix means a page id that is not a guid matches no action, so
/// none of these methods runs.
/// </summary>
[Area("Admin")]
[Route("admin/pages/{pageId:guid}")]
public sealed class PageRevisionsController : Controller
{
    private readonly PageRevisionService _revisions;
    private readonly PageAutosaveService _autosaves;
    private readonly IActivityLogger _activityLogger;
    /// <summary>
    /// Request body cap in bytes, applied only to the Autosave post, which carries a whole draft.
    /// </summary>
    private const int MaxRequestBytes = 8_256_000;

    public PageRevisionsController(PageRevisionService revisions, PageAutosaveService autosaves, IActivityLogger activityLogger)
    {
        _revisions = revisions;
        _autosaves = autosaves;
        _activityLogger = activityLogger;
    }

    [HttpGet("revisions")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> Index(
        Guid pageId,
        [FromQuery] Guid translationId,
        [FromQuery] Guid? from,
        [FromQuery] Guid? to,
        CancellationToken cancellationToken)
    {
        // from and to are optional; a null model means the page or translation was not found and
        // answers 404.
        var model = await _revisions.GetModelAsync(pageId, translationId, from, to, cancellationToken);

        return model is null ? NotFound() : View(model);
    }

    [HttpPost("revisions/{revisionId:guid}/restore")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> Restore(Guid pageId, Guid revisionId, [FromForm] Guid translationId, [FromForm] string? lang, [FromForm] string rowVersion, CancellationToken cancellationToken)
    {
        var result = await _revisions.RestoreAsync(pageId, translationId, revisionId, rowVersion, cancellationToken);

        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;

            // A failure goes back to the history list with the same translation and lang, so the
            // TempData error shows there.
            return RedirectToAction(nameof(Index), new { pageId, translationId, lang });
        }

        await _activityLogger.LogAsync("page.revision_restored", "Page", pageId.ToString(), $"Revision={revisionId}", cancellationToken);
        TempData["Success"] = "نسخهٔ انتخاب‌شده بازیابی شد؛ وضعیت انتشار و اطلاعات امنیتی تغییر نکرد.";

        // A success leaves the history and returns to the page editor. lang is escaped, so "fa IR"
        // becomes fa%20IR in the query, and a blank lang drops the query entirely.
        return string.IsNullOrWhiteSpace(lang) ? Redirect($"~/admin/pages/{pageId}") : Redirect($"~/admin/pages/{pageId}?lang={Uri.EscapeDataString(lang)}");
    }

    [HttpPost("revisions/{revisionId:guid}/delete")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> Delete(Guid pageId, Guid revisionId, [FromForm] Guid translationId, [FromForm] string? lang, CancellationToken cancellationToken)
    {
        var result = await _revisions.DeleteAsync(translationId, revisionId, cancellationToken);

        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
        }
        else
        {
            await _activityLogger.LogAsync("page.revision_deleted", "Page", pageId.ToString(), $"Revision={revisionId}", cancellationToken);
            TempData["Success"] = "نسخه حذف شد.";
        }

        // Both outcomes return to the history list, but only a success writes an activity entry.
        return RedirectToAction(nameof(Index), new { pageId, translationId, lang });
    }

    [HttpPost("revisions/clear")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> Clear(Guid pageId, [FromForm] Guid translationId, [FromForm] string? lang, CancellationToken cancellationToken)
    {
        // ClearAsync receives only the translation id, so this check first confirms that the page
        // and translation resolve together. An unknown pair gets 404, and nothing is removed or
        // logged.
        if (await _revisions.GetModelAsync(pageId, translationId, cancellationToken: cancellationToken) is null)
        {
            return NotFound();
        }

        var removed = await _revisions.ClearAsync(translationId, cancellationToken);
        await _activityLogger.LogAsync("page.revisions_cleared", "Page", pageId.ToString(), $"Removed={removed}", cancellationToken);
        // removed is the count that ClearAsync reports; zero still writes an activity entry but
        // shows a different message.
        TempData["Success"] = removed > 0 ? "تاریخچهٔ نسخه‌ها پاک شد." : "نسخه‌ای برای حذف وجود نداشت.";

        return RedirectToAction(nameof(Index), new { pageId, translationId, lang });
    }

    [HttpPost("autosave")]
    [RequirePermission("content.pages.manage")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Autosave(Guid pageId, PageAutosaveInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The page id in the route must equal the one in the posted body; a mismatch gets 400
        // before validation or saving.
        if (pageId != input.Id)
        {
            return BadRequest();
        }

        if (!ModelState.IsValid) return this.AjaxValidationFailure("ذخیرهٔ خودکار به‌دلیل دادهٔ نامعتبر انجام نشد.");
        var result = await _autosaves.SaveAsync(input, cancellationToken);
        // The concurrency-conflict error code maps to 409, so the client can tell a stale edit
        // from other failures, which all get 422.
        if (result.IsFailure) return this.AjaxFailure(result.Error.Message, result.Error.Code == "page.concurrency_conflict" ? 409 : 422);
        // When the service reports the draft unchanged, the message is empty, but UpdatedOnUtc and
        // Unchanged are still returned.
        return this.AjaxSuccess(result.Value!.Unchanged ? string.Empty : "نسخهٔ خودکار ذخیره شد.", new { result.Value.UpdatedOnUtc, result.Value.Unchanged });
    }

    [HttpGet("autosave")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> GetAutosave(Guid pageId, CancellationToken cancellationToken)
    {
        // translationId is parsed from the raw query, so a missing or malformed value gets 400
        // instead of an empty guid.
        if (!Guid.TryParse(Request.Query["translationId"], out var translationId)) return BadRequest();
        var autosave = await _autosaves.GetAsync(pageId, translationId, cancellationToken);
        return autosave is null ? this.AjaxFailure("نسخهٔ خودکاری برای بازیابی وجود ندارد.", 404) : this.AjaxSuccess("نسخهٔ خودکار آمادهٔ بازیابی است.", autosave);
    }

    [HttpPost("autosave/discard")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> DiscardAutosave(Guid pageId, [FromQuery] Guid translationId, CancellationToken cancellationToken)
    {
        // The lookup uses both ids, so DiscardAsync, which takes only the translation id, runs
        // just when a draft exists for this page; otherwise the answer is 404.
        var autosave = await _autosaves.GetAsync(pageId, translationId, cancellationToken);
        if (autosave is null) return this.AjaxFailure("نسخهٔ خودکار یافت نشد.", 404);
        await _autosaves.DiscardAsync(translationId, cancellationToken);
        return this.AjaxSuccess("نسخهٔ خودکار کنار گذاشته شد.");
    }
}
