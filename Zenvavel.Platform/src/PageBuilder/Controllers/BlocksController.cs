/*
 * Serves the admin pages and JSON endpoints for standalone blocks. Form actions create and edit
 * block settings, and a new block goes straight to the raw builder. The builder shell loads the
 * block document from GetDocument, posts changes to SaveDocument and renders through the preview
 * canvas. Service failures are shown as model errors on forms, as ok=false JSON on builder calls,
 * and as TempData on delete. Activity is logged only after a successful change.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.PageBuilder.Domain;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>
/// Document is kept as a JsonElement so SaveDocument can pass it to
/// BuilderDocumentPayload.TryGetRawText instead of binding a typed model.
/// </summary>
public sealed record SaveBlockDocumentRequest(JsonElement Document);

// CRUD and raw builder for standalone blocks, permission-gated
// (admin.page_builder.manage) at `/admin/blocks`.
[Area("Admin")]
[Route("admin/blocks")]
[Guide("admin.blocks.index")]
public sealed class BlocksController(BlockService blocks, IActivityLogger activityLogger) : Controller
{
    [HttpGet("")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
        => View(await blocks.GetBlocksAsync(cancellationToken));

    [HttpGet("create")]
    [RequirePermission("admin.page_builder.manage")]
    public IActionResult Create() => View("Edit", new BlockEditModel());

    [HttpPost("create")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Create(BlockEditModel input, CancellationToken cancellationToken)
    {
        // Throws ArgumentNullException if the binder supplies no model.
        ArgumentNullException.ThrowIfNull(input);
        // Invalid input shows the Edit view again with the user's values, and the service is not
        // called.
        if (!ModelState.IsValid)
        {
            return View("Edit", input);
        }

        var result = await blocks.CreateAsync(input, cancellationToken);
        if (result.IsFailure)
        {
            // An empty key makes this a model-level error, not tied to any field.
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View("Edit", input);
        }

        // result.Value is the new block's id, used as the logged entity id and as the redirect
        // target.
        await activityLogger.LogAsync("block.created", nameof(Block), result.Value.ToString());
        TempData["Success"] = "بلوک ساخته شد.";
        return RedirectToAction(nameof(Builder), new { id = result.Value });
    }

    [HttpGet("{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Edit(Guid id, CancellationToken cancellationToken)
    {
        var block = await blocks.GetForEditAsync(id, cancellationToken);
        // An unknown id gives 404.
        return block is null ? NotFound() : View(block);
    }

    [HttpPost("{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Edit(Guid id, BlockEditModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The route id must equal the posted Id, so a form cannot update a block other than the
        // one in the URL.
        if (id != input.Id)
        {
            return BadRequest();
        }

        if (!ModelState.IsValid)
        {
            return View(input);
        }

        var result = await blocks.UpdateAsync(input, cancellationToken);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(input);
        }

        await activityLogger.LogAsync("block.updated", nameof(Block), id.ToString());
        TempData["Success"] = "بلوک ذخیره شد و همهٔ برگه‌های استفاده‌کننده به‌روز شدند.";
        // Redirecting to the GET Edit stops a browser refresh from posting the form again.
        return RedirectToAction(nameof(Edit), new { id });
    }

    // --- raw builder --------------------------------------------

    [HttpGet("{id:guid}/builder")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Builder(Guid id, CancellationToken cancellationToken)
    {
        var block = await blocks.GetForEditAsync(id, cancellationToken);
        // DocumentUrl and SaveUrl are the same path: GET reaches GetDocument and POST reaches
        // SaveDocument. CanvasUrl opens BlockPreviewController with builder=true.
        return block is null ? NotFound() : View("BuilderShell", new BuilderShellViewModel
        {
            Mode = "block",
            EntityId = id,
            Title = block.Name,
            DocumentUrl = $"/admin/blocks/{id}/document",
            SaveUrl = $"/admin/blocks/{id}/document",
            CanvasUrl = $"/preview/block/{id}?builder=true",
            BackUrl = $"/admin/blocks/{id}",
            BackTitle = "بازگشت به تنظیمات بلوک",
        });
    }

    [HttpGet("{id:guid}/document")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> GetDocument(Guid id, CancellationToken cancellationToken)
    {
        var block = await blocks.GetForEditAsync(id, cancellationToken);
        // The stored DocumentJson is returned under document, and warnings is always empty here.
        return block is null ? NotFound() : Json(new { document = block.DocumentJson, warnings = Array.Empty<object>() });
    }

    [HttpPost("{id:guid}/document")]
    [RequirePermission("admin.page_builder.manage")]
    [RequestSizeLimit(1114112L)]
    public async Task<IActionResult> SaveDocument(Guid id, [FromBody] SaveBlockDocumentRequest request, CancellationToken cancellationToken)
    {
        // A null body or a document that TryGetRawText rejects returns ok=false with HTTP 200, so
        // the client must check ok instead of the status.
        if (request is null || !BuilderDocumentPayload.TryGetRawText(request.Document, out var rawDocument))
        {
            return Json(new { ok = false, error = "بدنهٔ درخواست، سند صفحه را ندارد." });
        }

        var saveResult = await blocks.SaveDocumentAsync(id, rawDocument, cancellationToken);
        if (saveResult.IsFailure)
        {
            // A save failure is also reported as HTTP 200 with ok=false and the service message.
            return Json(new { ok = false, error = saveResult.Error.Message });
        }

        // Logged under the same event name as a settings edit from the form.
        await activityLogger.LogAsync("block.updated", nameof(Block), id.ToString());
        return Json(new { ok = true });
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var result = await blocks.DeleteAsync(id, cancellationToken);
        if (result.IsSuccess)
        {
            await activityLogger.LogAsync("block.deleted", nameof(Block), id.ToString());
        }

        // Sets either the success message or the service error, then returns to the list in both
        // cases.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "بلوک حذف شد." : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }
}
