/*
 * Admin pages for listing and managing workflow definitions, gated by RequireWorkflowsEnabled.
 * Reads go through the query service and changes go through the admin service. Each action carries
 * its own permission, and deactivation needs publish rather than manage. The index page also
 * checks the manage and publish permissions so the view can offer the matching actions. Mutating
 * actions report through TempData and redirect; a successful create opens the new definition's
 * editor.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Workflows.Models;
using Zenvavel.Platform.Features.Workflows.Services;

namespace Zenvavel.Platform.Features.Workflows.Controllers;

[Area("Admin")]
[Route("admin/workflows")]
[RequireWorkflowsEnabled]
public sealed class WorkflowsController(WorkflowQueryService query, WorkflowAdminService admin, IPermissionChecker permissions) : Controller
{
    [HttpGet("")]
    [RequirePermission("admin.workflows.view")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        ViewData["Zenvavel.Breadcrumb"] = new[] { new BreadcrumbItem("داشبورد", "/admin"), new BreadcrumbItem("ورک‌فلوها") };
        var model = new WorkflowIndexModel { Items = await query.GetListAsync(cancellationToken) };
        model.Kinds = await query.GetKindOptionsAsync(cancellationToken);
        model.CanManage = await permissions.IsGrantedAsync("admin.workflows.manage", cancellationToken);
        model.CanPublish = await permissions.IsGrantedAsync("admin.workflows.publish", cancellationToken);
        return View(model);
    }

    [HttpPost("create")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> Create(string? kind, string? name, string? description, CancellationToken cancellationToken)
    {
        // On success the result value is the new definition id, which builds the editor URL; on
        // failure the user returns to the list and sees the error.
        var result = await admin.CreateAsync(kind, name, description, cancellationToken);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error!.Message;
            return RedirectToAction(nameof(Index));
        }
        return Redirect($"/admin/workflows/{result.Value}/editor");
    }

    [HttpGet("series/{seriesId:guid}")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> OpenSeries(Guid seriesId, CancellationToken cancellationToken)
    {
        // A series resolves to the definition that can be edited; if the query finds none, the
        // request returns 404.
        var definitionId = await query.FindEditableAsync(seriesId, cancellationToken);
        return definitionId is null ? NotFound() : Redirect($"/admin/workflows/{definitionId}/editor");
    }

    [HttpPost("{id:guid}/rename")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> Rename(Guid id, string? name, string? description, CancellationToken cancellationToken)
    {
        var result = await admin.RenameAsync(id, name, description, cancellationToken);
        SetToast(result.IsSuccess, result.IsSuccess ? "نام ورک‌فلو به‌روزرسانی شد." : result.Error!.Message);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("{id:guid}/deactivate")]
    [RequirePermission("admin.workflows.publish")]
    public async Task<IActionResult> Deactivate(Guid id, CancellationToken cancellationToken)
    {
        var result = await admin.DeactivateAsync(id, cancellationToken);
        SetToast(result.IsSuccess, result.IsSuccess ? "ورک‌فلو غیرفعال شد؛ این فرایند به مسیر پیش‌فرض خود برگشت." : result.Error!.Message);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var result = await admin.DeleteAsync(id, cancellationToken);
        SetToast(result.IsSuccess, result.IsSuccess ? "ورک‌فلو حذف شد." : result.Error!.Message);
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Success and failure messages go under separate TempData keys, Success and Error, the same
    /// keys the other workflow controllers set.
    /// </summary>
    private void SetToast(bool success, string message) => TempData[success ? "Success" : "Error"] = message;
}
