/*
 * Admin endpoints for one page translation's version history: listing versions, saving a draft,
 * restoring a version as a new draft, deleting one version and clearing deletable history. Each
 * action hands the work to PageBuilderService. Each POST action follows one pattern. On success it
 * writes an activity log entry and a success message to TempData, and on failure it stores the
 * service's error message. In both cases it redirects to Index with the same pageId and
 * translationId, so the message shows on the list. Every action requires the page builder manage
 * permission.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>کنترلر تاریخچه و پیش\u200Cنویس صفحه\u200Cساز.</summary>
[Area("Admin"), Route("admin/pages/{pageId:guid}/versions")]
public sealed class PageVersionsController(PageBuilderService pageBuilder, IActivityLogger activityLogger) : Controller
{
    /// <summary>فهرست نسخه\u200Cهای یک ترجمه.</summary>
    [HttpGet(""), RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Index(Guid pageId, [FromQuery] Guid translationId, [FromQuery] Guid? from, [FromQuery] Guid? to, CancellationToken cancellationToken)
    {
        // The optional from and to ids are passed straight to the service, which decides what
        // range they select.
        var model = await pageBuilder.GetVersionsAsync(pageId, translationId, from, to, cancellationToken);
        return View(model);
    }

    /// <summary>ذخیره صریح پیش\u200Cنویس فعلی.</summary>
    [HttpPost("draft"), RequirePermission("admin.page_builder.manage"), RequestSizeLimit(1114112L)]
    public async Task<IActionResult> SaveDraft(Guid pageId, Guid translationId, string documentJson, CancellationToken cancellationToken)
    {
        // The JSON arrives as a plain form field and is capped by the 1114112-byte request limit,
        // which is 1 MiB plus 64 KiB. Passing enforcePermissions makes the service check the
        // document against the caller's rights.
        var result = await pageBuilder.SaveDraftAsync(pageId, translationId, documentJson, enforcePermissions: true, cancellationToken);
        if (result.IsSuccess)
        {
            // Logging happens only after a successful save and is keyed to the page id, so a
            // failed save leaves no log entry.
            await activityLogger.LogAsync("page_builder.draft_saved", "Page", pageId.ToString());
            TempData["Success"] = "نسخهٔ پیش‌نویس صفحه‌ساز ذخیره شد.";
        }
        else
        {
            TempData["Error"] = result.Error.Message;
        }
        // Redirecting after the POST means a browser refresh repeats the list request, not the
        // save.
        return RedirectToAction(nameof(Index), new { pageId, translationId });
    }

    /// <summary>بازیابی نسخه به\u200Cصورت پیش\u200Cنویس جدید.</summary>
    [HttpPost("{versionId:guid}/restore"), RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Restore(Guid pageId, Guid versionId, Guid translationId, CancellationToken cancellationToken)
    {
        // The service takes translationId before versionId, which is the reverse of this action's
        // parameter order.
        var result = await pageBuilder.RestoreAsync(pageId, translationId, versionId, cancellationToken);
        if (result.IsSuccess)
        {
            // Restore and delete log against the version id with entity type PageVersion, while
            // draft save and clear log against the page.
            await activityLogger.LogAsync("page_builder.version_restored", "PageVersion", versionId.ToString());
            TempData["Success"] = "نسخهٔ انتخاب‌شده به‌عنوان پیش‌نویس جدید بازیابی شد.";
        }
        else
        {
            TempData["Error"] = result.Error.Message;
        }
        return RedirectToAction(nameof(Index), new { pageId, translationId });
    }

    /// <summary>حذف یک نسخه قابل حذف.</summary>
    [HttpPost("{versionId:guid}/delete"), RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Delete(Guid pageId, Guid versionId, Guid translationId, CancellationToken cancellationToken)
    {
        var result = await pageBuilder.DeleteVersionAsync(pageId, translationId, versionId, cancellationToken);
        if (result.IsSuccess)
        {
            await activityLogger.LogAsync("page_builder.version_deleted", "PageVersion", versionId.ToString());
            TempData["Success"] = "نسخه حذف شد.";
        }
        else
        {
            TempData["Error"] = result.Error.Message;
        }
        return RedirectToAction(nameof(Index), new { pageId, translationId });
    }

    /// <summary>پاک\u200Cسازی تاریخچه قابل حذف.</summary>
    [HttpPost("clear"), RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Clear(Guid pageId, Guid translationId, CancellationToken cancellationToken)
    {
        var result = await pageBuilder.ClearHistoryAsync(pageId, translationId, cancellationToken);
        if (result.IsSuccess)
        {
            await activityLogger.LogAsync("page_builder.history_cleared", "Page", pageId.ToString());
            // result.Value is the number of versions removed. For 3, the message starts with 3 in
            // Persian digits; 0 gives the nothing-to-delete message instead.
            TempData["Success"] = result.Value > 0
                ? $"{PersianDate.ToPersianDigits(result.Value.ToString())} نسخه حذف شد."
                : "نسخهٔ قابل حذفی وجود نداشت.";
        }
        else
        {
            TempData["Error"] = result.Error.Message;
        }
        return RedirectToAction(nameof(Index), new { pageId, translationId });
    }
}
