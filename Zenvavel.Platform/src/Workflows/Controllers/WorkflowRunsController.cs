/*
 * Admin pages for workflow runs: a filtered, paged and sortable list, a detail view for one run,
 * and a cancel action for operators. The list and detail pages need the view permission, and they
 * also check the runs permission so the view model can show management controls. Cancel itself
 * requires the runs permission. RequireWorkflowsEnabled gates the whole controller. Cancel passes
 * the run id to the workflow runtime, reports success or failure through TempData, and redirects
 * back to the detail page.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Workflows.Models;
using Zenvavel.Platform.Features.Workflows.Services;

namespace Zenvavel.Platform.Features.Workflows.Controllers;

[Area("Admin")]
[Route("admin/workflows/runs")]
[RequireWorkflowsEnabled]
public sealed class WorkflowRunsController(WorkflowRunQueryService runs, IWorkflowRuntime runtime, IPermissionChecker permissions) : Controller
{
    [HttpGet("")]
    [RequirePermission("admin.workflows.view")]
    public async Task<IActionResult> Index([FromQuery] string? kind, [FromQuery] string? status, [FromQuery] string? search, [FromQuery] int page = 1, [FromQuery] string? sort = null, [FromQuery] bool sortDesc = false, CancellationToken cancellationToken = default)
    {
        ViewData["Zenvavel.Breadcrumb"] = new[] { new BreadcrumbItem("داشبورد", "/admin"), new BreadcrumbItem("ورک‌فلوها", "/admin/workflows"), new BreadcrumbItem("اجراها") };
        // A status string that is absent or does not parse becomes null instead of failing the
        // request; matching ignores case.
        var statusValue = Enum.TryParse<WorkflowInstanceStatus>(status, ignoreCase: true, out var parsedStatus) ? parsedStatus : (WorkflowInstanceStatus?)null;
        var model = await runs.GetRunsAsync(new PagedQuery { Page = page, Sort = sort, SortDescending = sortDesc, Search = search }, kind, statusValue, cancellationToken);
        model.CanManageRuns = await permissions.IsGrantedAsync("admin.workflows.runs", cancellationToken);
        return View(model);
    }

    [HttpGet("{id:guid}")]
    [RequirePermission("admin.workflows.view")]
    public async Task<IActionResult> Detail(Guid id, CancellationToken cancellationToken)
    {
        var model = await runs.GetRunAsync(id, cancellationToken);
        // An unknown run id returns 404 before any breadcrumb or permission work is done.
        if (model is null) return NotFound();
        ViewData["Zenvavel.Breadcrumb"] = new[] { new BreadcrumbItem("داشبورد", "/admin"), new BreadcrumbItem("ورک‌فلوها", "/admin/workflows"), new BreadcrumbItem("اجراها", "/admin/workflows/runs"), new BreadcrumbItem("جزئیات اجرا") };
        model.CanManageRuns = await permissions.IsGrantedAsync("admin.workflows.runs", cancellationToken);
        return View(model);
    }

    [HttpPost("{id:guid}/cancel")]
    [RequirePermission("admin.workflows.runs")]
    // Cancellation is an operational override distinct from designing/deploying workflows.
    public async Task<IActionResult> Cancel(Guid id, CancellationToken cancellationToken)
    {
        var result = await runtime.CancelAsync(id, "cancelled-by-operator", cancellationToken);
        // Error is read only on failure, so a failed result must carry one.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "اجرا لغو شد." : result.Error!.Message;
        return RedirectToAction(nameof(Detail), new { id });
    }
}
