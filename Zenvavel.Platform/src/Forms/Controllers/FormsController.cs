/*
 * Serves the admin area for dynamic forms. It covers listing, a JSON lookup of enabled forms, the
 * builder page and JSON save, reset of provisioned forms to their default fields, and export plus
 * two-step import through the portability service. It also handles deletion and the submissions
 * inbox, with upload download and CSV export. Each action requires one of three permissions:
 * content.forms.view, content.forms.manage or content.forms.submissions. Successful saves, resets,
 * imports, deletes and exports write an activity log entry. JSON endpoints answer with a success
 * flag and message, while reset and delete flash their result through TempData and redirect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Forms;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Forms.Models;
using Zenvavel.Platform.Features.Forms.Services;

namespace Zenvavel.Platform.Features.Forms.Controllers;

/// <summary>Admin CRUD for dynamic forms and their submission inbox.</summary>
[Area("Admin")]
[Route("admin/forms")]
[Guide("admin.forms.index")]
public sealed class FormsController(
    FormAdminService forms,
    FormSubmissionQueryService submissions,
    FormUploadService uploads,
    IProvisionedFormRegistry provisionedForms,
    IPortabilityService portability,
    IActivityLogger activityLogger) : Controller
{
    private readonly FormAdminService _forms = forms;
    private readonly FormSubmissionQueryService _submissions = submissions;
    private readonly FormUploadService _uploads = uploads;
    private readonly IProvisionedFormRegistry _provisionedForms = provisionedForms;
    private readonly IPortabilityService _portability = portability;
    private readonly IActivityLogger _activityLogger = activityLogger;

    [HttpGet("")]
    [RequirePermission("content.forms.view")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var list = await _forms.GetFormsAsync(cancellationToken);
        return View(list);
    }

    /// <summary>Non-sensitive lookup for form-consuming admin modules.</summary>
    [HttpGet("lookup")]
    [RequirePermission("content.forms.view")]
    public async Task<IActionResult> Lookup(CancellationToken cancellationToken)
    {
        var forms = await _forms.GetFormsAsync(cancellationToken);
        // Projects only the id and name of enabled forms, so disabled forms are never offered to
        // modules that pick a form.
        return Json(forms.Where(form => form.IsEnabled).Select(form => new { id = form.Id, name = form.Name }));
    }

    /// <summary>
    /// Create reuses the Edit view with an empty form model and three starter fields. Nothing is
    /// stored until Save posts.
    /// </summary>
    [HttpGet("create")]
    [RequirePermission("content.forms.manage")]
    public IActionResult Create() => View("Edit", new FormBuilderModel
    {
        Form = new FormEditModel(),
        Fields = StarterFields(),
        MaxFields = FormSchemaValidator.MaxFields,
    });

    [HttpGet("{id:guid}")]
    [RequirePermission("content.forms.manage")]
    public async Task<IActionResult> Edit(Guid id, CancellationToken cancellationToken)
    {
        var model = await _forms.GetForBuilderAsync(id, cancellationToken);
        // A null builder model from GetForBuilderAsync becomes 404.
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("save")]
    [RequirePermission("content.forms.manage")]
    public async Task<IActionResult> Save([FromBody] FormDesignRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation failure reports only the first model error message, or a fixed fallback
        // message when there is no error text.
        if (!ModelState.IsValid)
        {
            return Json(new
            {
                success = false,
                message = ModelState.Values.SelectMany(state => state.Errors)
                                         .Select(modelError => modelError.ErrorMessage)
                                         .FirstOrDefault() ?? "اطلاعات فرم معتبر نیست.",
            });
        }

        // An empty Guid marks a new form, and CreateAsync supplies its id. Otherwise UpdateAsync
        // works on request.Id, which becomes the returned id.
        var isNew = request.Id == Guid.Empty;
        Guid id;
        if (isNew)
        {
            var created = await _forms.CreateAsync(request, cancellationToken);
            if (created.IsFailure)
            {
                return Json(new { success = false, message = created.Error.Message });
            }

            id = created.Value;
        }
        else
        {
            var updated = await _forms.UpdateAsync(request, cancellationToken);
            if (updated.IsFailure)
            {
                return Json(new { success = false, message = updated.Error.Message });
            }

            id = request.Id;
        }

        // Logging happens only after a successful create or update. The returned redirect points
        // the builder at the saved form's edit page, prefixed by SiteLink.UnderSite.
        await _activityLogger.LogAsync(
            isNew ? "form.created" : "form.updated", "Form", id.ToString());
        return Json(new
        {
            success = true,
            message = isNew ? "فرم ساخته شد." : "فرم ذخیره شد.",
            data = new { id, redirect = SiteLink.UnderSite(Request, $"/admin/forms/{id}") },
        });
    }

    [HttpPost("{id:guid}/reset")]
    [RequirePermission("content.forms.manage")]
    public async Task<IActionResult> Reset(Guid id, CancellationToken cancellationToken)
    {
        // Only forms known to the provisioned registry can be reset; any other id gets 404. The
        // descriptor rebuilds its default fields from the request's services, then passes them to
        // RestoreProvisionedAsync.
        var descriptor = _provisionedForms.Find(id);
        if (descriptor is null)
        {
            return NotFound();
        }

        var fields = await descriptor.BuildFieldsAsync(HttpContext.RequestServices, cancellationToken);
        var result = await _forms.RestoreProvisionedAsync(id, fields, cancellationToken);
        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("form.reset_to_default", "Form", id.ToString());
        }

        // The TempData key switches between Success and Error to match the result. The user always
        // returns to the edit page.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess
            ? "فیلدهای فرم به حالت پیش‌فرض بازگردانده شد."
            : result.Error.Message;
        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpGet("{id:guid}/export")]
    [RequirePermission("content.forms.manage")]
    public async Task<IActionResult> Export(Guid id, CancellationToken cancellationToken)
    {
        // Any export failure is answered with 404, and the error message is dropped.
        var exported = await _portability.ExportAsync("form", id.ToString(), cancellationToken);
        if (exported.IsFailure)
        {
            return NotFound();
        }

        await _activityLogger.LogAsync("form.exported", "Form", id.ToString());
        return File(exported.Value.Content, "application/json; charset=utf-8", exported.Value.FileName);
    }

    [HttpPost("import/inspect")]
    [RequirePermission("content.forms.manage")]
    public async Task<IActionResult> InspectImport(FormImportModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Inspection returns the plan's applicability, name, warnings and changes, with each
        // change action lowercased for the client.
        var plan = await _portability.InspectAsync("form", model.Json, model.ToOptions(), cancellationToken);
        return plan.IsFailure
            ? Json(new { success = false, message = plan.Error.Message })
            : Json(new
            {
                success = true,
                canApply = plan.Value.CanApply,
                message = plan.Value.Message,
                name = plan.Value.Name,
                warnings = plan.Value.Warnings,
                changes = plan.Value.Changes.Select(change => new { action = change.Action.ToString().ToLowerInvariant(), label = change.Label, detail = change.Detail }),
            });
    }

    [HttpPost("import")]
    [RequirePermission("content.forms.manage")]
    public async Task<IActionResult> Import(FormImportModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Import uses the same Json and options as inspection. Created tells a new form apart from
        // one replaced, and it selects both the log action and the message.
        var result = await _portability.ImportAsync("form", model.Json, model.ToOptions(), cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { success = false, message = result.Error.Message });
        }

        await _activityLogger.LogAsync(
            result.Value.Created ? "form.imported" : "form.import_replaced",
            "Form", result.Value.Id);
        return Json(new
        {
            success = true,
            message = result.Value.Created
                ? $"فرم «{result.Value.Name}» ساخته شد."
                : $"فرم «{result.Value.Name}» به‌روزرسانی شد.",
            data = new { id = result.Value.Id, redirect = SiteLink.UnderSite(Request, "/admin/forms/" + result.Value.Id) },
        });
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("content.forms.manage")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        // Success or failure is flashed through TempData, and the list page is shown either way.
        var result = await _forms.DeleteAsync(id, cancellationToken);
        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("form.deleted", "Form", id.ToString());
        }

        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "فرم حذف شد." : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }

    [HttpGet("{id:guid}/submissions")]
    [RequirePermission("content.forms.submissions")]
    public async Task<IActionResult> Submissions(Guid id, [FromQuery] int page = 1, CancellationToken cancellationToken = default)
    {
        // The page number comes from the query string and defaults to 1. A null model from the
        // query service gives 404.
        var model = await _submissions.GetSubmissionsAsync(id, page, cancellationToken);
        return model is null ? NotFound() : View(model);
    }

    [HttpGet("{id:guid}/uploads/{uploadId:guid}")]
    [RequirePermission("content.forms.submissions")]
    public async Task<IActionResult> DownloadUpload(Guid id, Guid uploadId, CancellationToken cancellationToken)
    {
        // OpenAsync receives both the form id and the upload id, and a null result gives 404. The
        // file goes out as application/octet-stream with nosniff, under the stored upload's file
        // name, so the browser downloads it instead of rendering it.
        var upload = await _uploads.OpenAsync(id, uploadId, cancellationToken);
        if (upload is null)
        {
            return NotFound();
        }

        Response.Headers.XContentTypeOptions = "nosniff";
        return File(upload.Value.Stream, "application/octet-stream", upload.Value.Upload.FileName);
    }

    [HttpGet("{id:guid}/submissions/export")]
    [RequirePermission("content.forms.submissions")]
    public async Task<IActionResult> ExportSubmissions(Guid id, CancellationToken cancellationToken)
    {
        // A null export gives 404, and only an export that exists is logged.
        var export = await _submissions.ExportCsvAsync(id, cancellationToken);
        if (export is null)
        {
            return NotFound();
        }

        await _activityLogger.LogAsync("form.submissions_exported", "Form", id.ToString());
        return File(export.Value.Content, "text/csv", export.Value.FileName);
    }

    /// <summary>
    /// Default fields for a new form: required full name and email at width 6 each, and a required
    /// four-row message at width 12.
    /// </summary>
    private static List<FormFieldSchema> StarterFields() =>
    [
        new FormFieldSchema { Name = "fullName", Label = "نام و نام خانوادگی", Type = "text", Required = true, Width = 6 },
        new FormFieldSchema { Name = "email", Label = "ایمیل", Type = "email", Required = true, Width = 6 },
        new FormFieldSchema { Name = "message", Label = "پیام", Type = "textarea", Required = true, Rows = 4, Width = 12 },
    ];
}
