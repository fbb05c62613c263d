/*
 * Serves the admin workflow editor as an HTML page plus JSON endpoints that load, save, validate,
 * publish and test-run one workflow definition, addressed by a GUID route segment. Graph JSON from
 * the client is parsed with WorkflowGraphJson and passed to the compiler, whose result comes back
 * as validation data. Saving and publishing go through WorkflowAdminService with a row version
 * that the client must send back, and WorkflowFailure turns a concurrency error into 409. The
 * catalog endpoint builds the activity palette and reference lists, hiding activities whose
 * required permission the caller lacks. Test runs start the runtime with IsTestRun set and return
 * its state, journal and timing profile.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Workflows.Models;
using Zenvavel.Platform.Features.Workflows.Services;

using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;

using Zenvavel.Framework.Web.Workflows;

using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvavel.Platform.Features.Workflows.Controllers;

[Area("Admin")]
[Route("admin/workflows")]
[RequireWorkflowsEnabled]
public sealed class WorkflowEditorController(
    WorkflowQueryService query,
    WorkflowAdminService admin,
    IWorkflowCompiler compiler,
    IWorkflowDataSourceRegistry dataSources,
    WorkflowActivitySchemaProvider schemas,
    IWorkflowRuntime runtime,
    IPermissionChecker permissions,
    IPermissionCatalog permissionCatalog,
    IRoleDirectory roles,
    ISmsTemplateRegistry smsTemplates,
    INotificationTemplateDirectory notificationTemplates) : Controller
{
    [HttpGet("{id:guid}/editor")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> Editor(Guid id, CancellationToken cancellationToken)
    {
        // The publish permission is checked here rather than required by an attribute, so users
        // with only the manage permission still get the editor, and GetEditorAsync receives the
        // result as a flag.
        var canPublish = await permissions.IsGrantedAsync(
            "admin.workflows.publish",
            cancellationToken);
        var model = await query.GetEditorAsync(
            id,
            canPublish,
            cancellationToken);

        // A null model, such as for an unknown id, becomes 404.
        return model is null ? NotFound() : View(model);
    }

    [HttpGet("{id:guid}/graph")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> GetGraph(Guid id, CancellationToken cancellationToken)
    {
        // The stored graph text is returned as-is with a JSON content type and is not
        // re-serialized; a null result gives 404.
        var json = await query.GetGraphJsonAsync(id, cancellationToken);

        return json is null
            ? NotFound()
            : Content(json, "application/json");
    }

    [HttpGet("{id:guid}/versions")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> GetVersions(Guid id, CancellationToken cancellationToken)
    {
        var items = await query.GetVersionsAsync(id, cancellationToken);

        // A null list gives 404, while an empty list still returns ok with no items.
        return items is null
            ? NotFound()
            : Json(new { ok = true, items });
    }

    [HttpPost("{id:guid}/graph")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> SaveGraph(
        Guid id,
        [FromBody] SaveGraphRequest request,
        CancellationToken cancellationToken)
    {
        // A missing body throws ArgumentNullException rather than producing a 400 response.
        ArgumentNullException.ThrowIfNull(request);

        // Unreadable graph JSON stops the request before anything is stored.
        if (!WorkflowGraphJson.TryDeserialize(
            request.Graph.GetRawText(),
            out var graph))
        {
            return BadRequest(new { ok = false, message = "ساختار نمودار قابل خواندن نیست." });
        }

        // The draft is saved before it is compiled, so a graph with validation errors is still
        // persisted. Its errors come back alongside the new row version, which the client must use
        // for its next save or publish.
        var result = await admin.SaveDraftAsync(
            id,
            graph,
            request.RowVersion,
            cancellationToken);

        if (result.IsFailure)
        {
            // Failures, including a stale RowVersion, go through WorkflowFailure, which maps the
            // concurrency error to 409 and any other error to 400.
            return WorkflowFailure(result.Error);
        }

        var compiled = compiler.Compile(graph, id, "editor");

        return Json(new
        {
            ok = true,
            rowVersion = result.Value.RowVersion,
            validation = WorkflowValidationResponse.From(compiled)
        });
    }

    /// <summary>
    /// This follows the same parse-and-compile path as SaveGraph, but nothing is saved and the id
    /// is never looked up; it only reaches the compiler as the definition id. The work is
    /// synchronous, so no cancellation token is taken.
    /// </summary>
    [HttpPost("{id:guid}/validate")]
    [RequirePermission("admin.workflows.manage")]
    public IActionResult Validate(
        Guid id,
        [FromBody] ValidateGraphRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!WorkflowGraphJson.TryDeserialize(
            request.Graph.GetRawText(),
            out var graph))
        {
            return BadRequest(new { ok = false, message = "ساختار نمودار قابل خواندن نیست." });
        }

        var compiled = compiler.Compile(graph, id, "editor");

        return Json(new
        {
            ok = true,
            validation = WorkflowValidationResponse.From(compiled)
        });
    }

    /// <summary>
    /// Display labels keyed by activity category are matched case-insensitively and sent to the
    /// client with the catalog.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["trigger"] = "شروع",
        ["general"] = "عمومی",
        ["interaction"] = "تعامل با کاربر",
        ["messaging"] = "پیام\u200Cرسانی",
        ["identity"] = "هویت",
        ["logic"] = "منطق",
        ["data"] = "داده"
    };

    [HttpGet("catalog")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> Catalog(CancellationToken cancellationToken)
    {
        var allowed = new List<WorkflowActivitySchema>();

        // Schemas with no RequiredPermission are always listed. The others are checked against the
        // current user one at a time, each check awaited in turn.
        foreach (var schema in schemas.GetSchemas())
        {
            var permission = schema.RequiredPermission;

            if (permission is not null &&
                !await permissions.IsGrantedAsync(permission, cancellationToken))
            {
                continue;
            }

            allowed.Add(schema);
        }

        // Roles have no separate title, so the role name serves as both code and title below.
        var roleNames = await roles.GetRoleNamesAsync(cancellationToken).ConfigureAwait(false);
        var notificationTemplateDirectory = await notificationTemplates.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Reference lists are flattened into one code/title/category/description shape.
        // Permissions are sorted by category with culture-aware comparison, then by name
        // ordinally. Notification templates map Subject to title and Culture to category.
        return Json(new
        {
            ok = true,
            schemas = allowed,
            categoryLabels = CategoryLabels,
            dataSources = dataSources.All.Select(source => new
                {
                    key = source.Key,
                    displayName = source.DisplayName,
                    description = source.Description,
                    isHierarchical = source.IsHierarchical
                }),
            referenceData = new
            {
                roles = roleNames.Select(role => new
                {
                    code = role,
                    title = role,
                    category = "نقش\u200Cهای سایت"
                }),
                permissions = permissionCatalog.All
                    .OrderBy(permission => permission.Category, StringComparer.CurrentCulture)
                    .ThenBy(permission => permission.Name, StringComparer.Ordinal)
                    .Select(permission => new
                    {
                        code = permission.Name,
                        title = permission.DisplayName,
                        category = permission.Category,
                        description = permission.Name
                    }),
                smsTemplates = smsTemplates.All.Select(template => new
                {
                    code = template.Code,
                    title = template.Title,
                    category = template.Category,
                    description = template.Description
                }),
                notificationTemplates = notificationTemplateDirectory.Select(template => new
                {
                    code = template.Key,
                    title = template.Subject,
                    category = template.Culture,
                    description = template.Key
                })
            }
        });
    }

    /// <summary>
    /// This action requires the separate publish permission. On success the response carries the
    /// published version and the warning count, which picks the message variant: 2 warnings appends
    /// the count, 0 omits it. It also returns the id and row version of the next draft, which the
    /// client needs for later saves.
    /// </summary>
    [HttpPost("{id:guid}/publish")]
    [RequirePermission("admin.workflows.publish")]
    public async Task<IActionResult> Publish(
        Guid id,
        [FromBody] PublishWorkflowRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var result = await admin.PublishAsync(
            id,
            request.RowVersion,
            cancellationToken);

        if (result.IsFailure)
        {
            return WorkflowFailure(result.Error);
        }

        return Json(new
        {
            ok = true,
            message = result.Value.Warnings > 0
                ? $"نسخهٔ {result.Value.PublishedVersion} منتشر شد (با {result.Value.Warnings} هشدار)."
                : $"نسخهٔ {result.Value.PublishedVersion} منتشر شد.",
            publishedVersion = result.Value.PublishedVersion,
            warnings = result.Value.Warnings,
            nextDraftId = result.Value.NextDraftId,
            nextDraftRowVersion = result.Value.NextDraftRowVersion
        });
    }

    [HttpPost("{id:guid}/test")]
    [RequirePermission("admin.workflows.manage")]
    public async Task<IActionResult> Test(
        Guid id,
        [FromBody] TestRunRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Input is optional; when present, it is rejected if its raw JSON text exceeds 65536
        // characters or if it is not a JSON object.
        if (request.Input is { } rawInput)
        {
            if (rawInput.GetRawText().Length > 65536)
            {
                return BadRequest(new
                {
                    ok = false,
                    code = "workflow.test_input_too_large",
                    message = "ورودی آزمایش نمی\u200Cتواند بیشتر از ۶۴ کیلوبایت باشد."
                });
            }

            if (rawInput.ValueKind != JsonValueKind.Object)
            {
                return BadRequest(new
                {
                    ok = false,
                    code = "workflow.test_input_invalid",
                    message = "ورودی آزمایش باید یک شیء JSON باشد."
                });
            }
        }

        // Only an object is parsed into a mutable JsonObject; absent input leaves it null.
        var input = request.Input is { ValueKind: JsonValueKind.Object } rawJsonInput
            ? JsonNode.Parse(rawJsonInput.GetRawText()) as JsonObject
            : null;
        // The editor model is loaded only to confirm the definition exists and to read its Kind.
        // False is passed as the publish flag because this method never uses it.
        var model = await query.GetEditorAsync(id, false, cancellationToken);
        if (model is null)
        {
            return NotFound();
        }

        var runResult = await runtime.StartAsync(
            new WorkflowStartRequest
            {
                Kind = model.Kind,
                DefinitionId = id,
                Input = input,
                IsTestRun = true
            },
            cancellationToken);

        // A runtime failure returns HTTP 200 with ok = false, unlike the 400 and 409 responses
        // used for save and publish failures.
        if (runResult.IsFailure)
        {
            return Json(new
            {
                ok = false,
                message = runResult.Error.Message,
                code = runResult.Error.Code
            });
        }

        var execution = runResult.Value;

        // Profile figures come from the journal, and entries without ElapsedMilliseconds are not
        // counted as timed and add 0 to the sum. For elapsed values 12, null and 30 this gives
        // timedNodeCount 2, traceMilliseconds 42 and slowestMilliseconds 30. DefaultIfEmpty makes
        // an empty journal yield 0 instead of Max throwing.
        return Json(new
        {
            ok = true,
            status = execution.Status.ToString(),
            currentNodeId = execution.CurrentNodeId,
            waitingFor = execution.WaitingFor,
            outcome = execution.Outcome,
            view = execution.View,
            variables = execution.Variables?.ToRedactedJson(),
            error = execution.Error.Code.Length == 0 ? null : execution.Error.Message,
            journal = execution.Journal.Select(entry => new
            {
                nodeId = entry.NodeId,
                code = entry.Code,
                message = entry.Message,
                at = entry.OccurredOnUtc,
                ms = entry.ElapsedMilliseconds
            }),
            profile = new
            {
                timedNodeCount = execution.Journal.Count(
                    entry => entry.ElapsedMilliseconds is not null),
                traceMilliseconds = execution
                    .Journal
                    .Sum(entry => entry.ElapsedMilliseconds ?? 0),
                slowestMilliseconds = execution
                    .Journal
                    .Select(entry => entry.ElapsedMilliseconds ?? 0)
                    .DefaultIfEmpty()
                    .Max()
            }
        });
    }

    /// <summary>
    /// SaveGraph and Publish share this failure mapping: only the concurrency error code gets 409
    /// Conflict, and every other code gets 400, both with the same ok/code/message payload.
    /// </summary>
    private IActionResult WorkflowFailure(Error error)
    {
        var payload = new { ok = false, code = error.Code, message = error.Message };

        return error.Code == WorkflowErrors.Concurrent.Code
            ? Conflict(payload)
            : BadRequest(payload);
    }
}
