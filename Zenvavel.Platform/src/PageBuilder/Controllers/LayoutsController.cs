/*
 * Manages theme layout parts for admins. Name and kind are created and edited through form posts
 * to LayoutPartService. The part's document is designed in the shared BuilderShell, which fetches
 * and posts JSON to this controller's document endpoints. Creation redirects straight to the
 * builder, and each successful change is logged under the LayoutPart type.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using System.Text.Json;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>
/// مدیریت قطعه‌های طراحی پوسته. ساخت و مشخصات در خود فهرست،
/// طراحی با همان صفحه‌ساز صفحه‌ها.
/// </summary>
[Area("Admin")]
[Route("admin/layouts")]
[Guide("admin.layouts.index")]
public sealed class LayoutsController : Controller
{
    private readonly LayoutPartService _parts;
    private readonly IActivityLogger _activityLogger;

    public LayoutsController(LayoutPartService parts, IActivityLogger activityLogger)
    {
        _parts = parts;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var items = await _parts.GetAllAsync(cancellationToken);
        return View(items);
    }

    /// <summary>
    /// Defaults to the Header kind when the query gives none. Create and edit share the Edit view.
    /// </summary>
    [HttpGet("create")]
    [RequirePermission("admin.page_builder.manage")]
    public IActionResult Create([FromQuery] SiteLayoutPartKind kind = SiteLayoutPartKind.Header)
        => View("Edit", new LayoutPartEditModel { Kind = kind });

    [HttpPost("create")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Create(LayoutPartEditModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!ModelState.IsValid)
        {
            // Invalid input redisplays the form with its binding errors, and the service is not
            // called.
            return View("Edit", input);
        }

        var result = await _parts.CreateAsync(input, cancellationToken);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View("Edit", input);
        }

        // result.Value is the new part's id, used both for the log entry and for the redirect into
        // the builder.
        await _activityLogger.LogAsync("layout_part.created", "LayoutPart", result.Value.ToString());

        TempData["Success"] = "ساخته شد. حالا آن را با صفحه‌ساز طراحی کنید.";
        return RedirectToAction(nameof(Builder), new { id = result.Value });
    }

    [HttpGet("{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Edit(Guid id, CancellationToken cancellationToken)
    {
        var model = await _parts.GetForEditAsync(id, cancellationToken);
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Edit(Guid id, LayoutPartEditModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The route id must match the posted Id. A mismatch returns 400 before model validation
        // runs.
        if (id != input.Id)
        {
            return BadRequest();
        }

        if (!ModelState.IsValid)
        {
            return View(input);
        }

        var result = await _parts.UpdateAsync(input, cancellationToken);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(input);
        }

        await _activityLogger.LogAsync("layout_part.updated", "LayoutPart", id.ToString());

        TempData["Success"] = "ذخیره شد.";
        // Redirects after a successful post, so refreshing the page does not resubmit the form.
        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpGet("{id:guid}/builder")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Builder(Guid id, CancellationToken cancellationToken)
    {
        var model = await _parts.GetForEditAsync(id, cancellationToken);
        // No ResetUrl or FragmentUrl is set here. The canvas points at the preview endpoint with
        // builder=true so it renders in edit mode.
        return model is null ? NotFound() : View("BuilderShell", new BuilderShellViewModel
        {
            Mode = "layout",
            EntityId = id,
            Title = model.Name,
            DocumentUrl = $"/admin/layouts/{id}/document",
            SaveUrl = $"/admin/layouts/{id}/document",
            CanvasUrl = $"/preview/layout/{id}?builder=true",
            BackUrl = $"/admin/layouts/{id}",
            BackTitle = "بازگشت به تنظیمات",
        });
    }

    [HttpGet("{id:guid}/document")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> GetDocument(Guid id, CancellationToken cancellationToken)
    {
        var model = await _parts.GetForEditAsync(id, cancellationToken);
        // The stored DocumentJson is returned as-is, with an always-empty warnings array.
        return model is null ? NotFound() : Json(new { document = model.DocumentJson, warnings = Array.Empty<object>() });
    }

    /// <summary>
    /// Uses the same 1,114,112-byte cap as the surface save. Parsing and validation are left to
    /// SaveDocumentAsync, whose failure message is returned as ok=false JSON.
    /// </summary>
    [HttpPost("{id:guid}/document")]
    [RequirePermission("admin.page_builder.manage")]
    [RequestSizeLimit(1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> SaveDocument(Guid id, [FromBody] SaveLayoutPartDocumentRequest request, CancellationToken cancellationToken)
    {
        if (request is null || !BuilderDocumentPayload.TryGetRawText(request.Document, out var documentJson))
        {
            return Json(new { ok = false, message = "بدنهٔ درخواست، سند صفحه را ندارد." });
        }

        var result = await _parts.SaveDocumentAsync(id, documentJson, cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { ok = false, message = result.Error.Message });
        }

        // Document saves share the layout_part.updated event with edits to the part's settings.
        await _activityLogger.LogAsync("layout_part.updated", "LayoutPart", id.ToString());

        return Json(new { ok = true });
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var result = await _parts.DeleteAsync(id, cancellationToken);

        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("layout_part.deleted", "LayoutPart", id.ToString());
        }

        // The outcome sets both the TempData key and the message, and either way the user returns
        // to the list. Only a successful delete is logged.
        TempData[result.IsSuccess ? "Success" : "Error"] =
            result.IsSuccess ? "حذف شد. صفحاتی که از آن استفاده می‌کردند به پیش‌فرض بازمی‌گردند." : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }
}
