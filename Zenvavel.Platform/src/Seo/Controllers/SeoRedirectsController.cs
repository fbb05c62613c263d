/*
 * Admin pages for listing, creating, updating and deleting SEO redirect rules, protected by the
 * redirect permission. Each write action delegates to SeoRedirectService, records an activity log
 * entry only on success, puts a success or error message in TempData, and redirects back to Index.
 * Posts therefore never render a view directly.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Seo.Models;
using Zenvavel.Platform.Features.Seo.Services;

namespace Zenvavel.Platform.Features.Seo.Controllers;

[Area("Admin")]
[Route("admin/seo/redirects")]
[RequirePermission("content.seo.redirects")]
[Guide("admin.seo.redirects")]
public sealed class SeoRedirectsController(SeoRedirectService redirects, IActivityLogger activityLogger)
    : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index(
        [FromQuery] int page = 1,
        [FromQuery] string? search = null,
        CancellationToken cancellationToken = default)
    {
        // Page and search are passed on unchecked; any range handling is up to the service.
        var model = await redirects.GetIndexAsync(new PagedQuery
        {
            Page = page,
            Search = search
        }, cancellationToken);
        return View(model);
    }

    [HttpPost("create")]
    public async Task<IActionResult> Create(SeoRedirectInput input, CancellationToken cancellationToken)
    {
        // Invalid input never reaches the service; the user sees a fixed message on the list page.
        if (!ModelState.IsValid)
        {
            TempData["Error"] = "اطلاعات تغییر مسیر معتبر نیست.";
            return RedirectToAction(nameof(Index));
        }

        var result = await redirects.CreateAsync(input, cancellationToken).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            // Logging uses CancellationToken.None so the audit entry is still written if the
            // request is cancelled after the rule was saved.
            await activityLogger.LogAsync("seo.redirect_created", "RedirectRule", result.Value.ToString(), cancellationToken: CancellationToken.None);
        }

        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess
            ? "تغییر مسیر ایجاد شد."
            : result.Error!.Message;
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, SeoRedirectInput input, CancellationToken cancellationToken)
    {
        // The route id must match the posted id; a mismatch returns 400 without any TempData
        // message.
        if (id != input.Id)
        {
            return BadRequest();
        }

        // Invalid input is turned into a failure Result, so it reaches the user through the same
        // error-message path as service failures.
        var result = ModelState.IsValid
            ? await redirects.UpdateAsync(input, cancellationToken).ConfigureAwait(false)
            : Result.Failure(new Error("seo.redirect_invalid", "اطلاعات تغییر مسیر معتبر نیست."));

        if (result.IsSuccess)
        {
            await activityLogger.LogAsync("seo.redirect_updated", "RedirectRule", id.ToString(), cancellationToken: CancellationToken.None);
        }

        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess
            ? "تغییر مسیر ذخیره شد."
            : result.Error!.Message;
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("{id:guid}/delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        // Delete needs only the route id; there is no input model to validate.
        var result = await redirects.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            await activityLogger.LogAsync("seo.redirect_deleted", "RedirectRule", id.ToString(), cancellationToken: CancellationToken.None);
        }

        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess
            ? "تغییر مسیر حذف شد."
            : result.Error!.Message;
        return RedirectToAction(nameof(Index));
    }
}
