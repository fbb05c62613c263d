/*
 * Runs workflow-backed pages across separate HTTP requests. BeginAsync shows the current step or
 * starts a run, and SubmitAsync resumes the run with posted form data. Both start a fresh instance
 * when the stored pointer is missing, belongs to another kind or is no longer suspended. The
 * instance id for each kind is carried between requests in a cookie managed by WorkflowRunSession:
 * Present writes it while a run is suspended and clears it once the run ends. Results use None for
 * unknown or inactive kinds, Step for a form to render, Redirect for a finished run with a local
 * redirectUrl, and Finished otherwise.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Web.Workflows;

/// <summary>
/// Drives workflow-powered pages via POST-Redirect-GET over short-lived HTTP calls.
/// </summary>
public sealed class WorkflowRunHost
{
    private readonly IWorkflowRuntime runtime;
    private readonly IWorkflowInstanceStore instances;
    private readonly IWorkflowKindRegistry kinds;
    private readonly WorkflowRunSession session;
    private readonly ILogger<WorkflowRunHost> logger;

    public WorkflowRunHost(
        IWorkflowRuntime runtime,
        IWorkflowInstanceStore instances,
        IWorkflowKindRegistry kinds,
        WorkflowRunSession session,
        ILogger<WorkflowRunHost> logger)
    {
        this.runtime = runtime;
        this.instances = instances;
        this.kinds = kinds;
        this.session = session;
        this.logger = logger;
    }

    /// <summary>
    /// True when the registry resolves the kind. Begin and Submit make the same check and return
    /// WorkflowHostResult.None for unknown kinds.
    /// </summary>
    public bool IsKnown(string kind) => kinds.Find(kind) is not null;

    /// <summary>
    /// Overload for callers with no initial input, so a newly started run begins empty.
    /// </summary>
    public Task<WorkflowHostResult> BeginAsync(
        HttpContext context,
        string kind,
        string submitUrl,
        CancellationToken cancellationToken)
        => BeginAsync(context, kind, submitUrl, null, cancellationToken);

    /// <summary>
    /// Shows the existing run only if the cookie points at an instance that exists, belongs to this
    /// kind and is suspended in both the store and the runtime. In every other case the cookie is
    /// cleared and a new run starts, seeded with initialInput.
    /// </summary>
    public async Task<WorkflowHostResult> BeginAsync(
        HttpContext context,
        string kind,
        string submitUrl,
        JsonObject? initialInput,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (kinds.Find(kind) is null) { return WorkflowHostResult.None; }

        if (session.Read(context, kind) is { } id)
        {
            var instance = await instances.FindAsync(id, cancellationToken);
            if (instance is not null
                && HasExpectedKind(instance, kind)
                && instance.Status == WorkflowInstanceStatus.Suspended)
            {
                // The runtime is asked again after the store check. A run it no longer reports as
                // suspended falls through to a fresh start.
                var current = await runtime.GetCurrentAsync(id, cancellationToken);
                if (current.IsSuccess && current.Value.Status == WorkflowInstanceStatus.Suspended)
                {
                    return Suspended(kind, submitUrl, current.Value, error: null);
                }
            }
            // Reached for a missing, foreign-kind or non-suspended instance. The stale cookie is
            // dropped here, and StartAsync writes a new one if the new run suspends.
            session.Clear(context, kind);
        }

        return await StartAsync(context, kind, submitUrl, initialInput, cancellationToken);
    }

    /// <summary>
    /// Overload without initial input. If the run has to be restarted, it starts empty.
    /// </summary>
    public Task<WorkflowHostResult> SubmitAsync(
        HttpContext context,
        string kind,
        string submitUrl,
        JsonObject input,
        CancellationToken cancellationToken)
        => SubmitAsync(context, kind, submitUrl, input, null, cancellationToken);

    /// <summary>
    /// Feeds posted input to the suspended instance named by the cookie. When there is no usable
    /// instance, the posted input is not applied; a new run starts from initialInput and its first
    /// step is returned instead.
    /// </summary>
    public async Task<WorkflowHostResult> SubmitAsync(
        HttpContext context,
        string kind,
        string submitUrl,
        JsonObject input,
        JsonObject? initialInput,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (kinds.Find(kind) is null) { return WorkflowHostResult.None; }

        var id = session.Read(context, kind);
        if (id is null) { return await StartAsync(context, kind, submitUrl, initialInput, cancellationToken); }

        var instance = await instances.FindAsync(id.Value, cancellationToken);
        if (instance is null || !HasExpectedKind(instance, kind))
        {
            session.Clear(context, kind);
            return await StartAsync(context, kind, submitUrl, initialInput, cancellationToken);
        }
        if (instance.Status != WorkflowInstanceStatus.Suspended)
        {
            session.Clear(context, kind);
            return await StartAsync(context, kind, submitUrl, initialInput, cancellationToken);
        }

        // Resumes against the step the instance is waiting for, passing an empty name when
        // WaitingFor is null.
        var outcome = await runtime.ResumeAsync(id.Value, instance.WaitingFor ?? string.Empty, input, CallerOf(context), cancellationToken);
        if (outcome.IsFailure)
        {
            // These two error codes mean the run cannot continue. The cookie is cleared and the
            // user sees a faulted finish rather than a silent restart.
            if (outcome.Error.Code is "workflow.instance_expired" or "workflow.instance_finished")
            {
                session.Clear(context, kind);
                return new WorkflowHostResult
                {
                    Action = WorkflowHostAction.Finished,
                    Finished = new WorkflowRunFinishedModel { Kind = kind, IsFaulted = true, Message = outcome.Error.Message },
                };
            }

            // For any other resume error, such as rejected input, the same step is shown again
            // with the error message if the instance is still suspended; otherwise the run
            // restarts.
            var current = await runtime.GetCurrentAsync(id.Value, cancellationToken);
            if (current.IsSuccess
                && current.Value.Status == WorkflowInstanceStatus.Suspended)
            {
                return Suspended(kind, submitUrl, current.Value, outcome.Error.Message);
            }

            return await StartAsync(context, kind, submitUrl, initialInput, cancellationToken);
        }

        return Present(context, kind, submitUrl, outcome.Value);
    }

    /// <summary>
    /// Converts posted form fields into a JSON object for SubmitAsync. A key with several values
    /// becomes an array of strings, and any other key becomes a single string, which is empty when
    /// the key has no value. Fields whose names start with the antiforgery token name are skipped.
    /// A request without form content gives an empty object.
    /// </summary>
    public static JsonObject ReadForm(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var input = new JsonObject();
        if (!request.HasFormContentType) { return input; }
        foreach (var entry in request.Form)
        {
            if (entry.Key.StartsWith("__RequestVerificationToken", StringComparison.Ordinal)) { continue; }
            if (entry.Value.Count > 1)
            {
                var array = new JsonArray();
                foreach (var value in entry.Value) { array.Add(value ?? string.Empty); }
                input[entry.Key] = array;
            }
            else
            {
                input[entry.Key] = entry.Value.ToString();
            }
        }
        return input;
    }

    private async Task<WorkflowHostResult> StartAsync(
        HttpContext context,
        string kind,
        string submitUrl,
        JsonObject? initialInput,
        CancellationToken cancellationToken)
    {
        // initialInput is deep-cloned, so the runtime receives its own copy rather than the
        // caller's object.
        var started = await runtime.StartAsync(new WorkflowStartRequest
        {
            Kind = kind,
            Caller = CallerOf(context),
            Input = initialInput?.DeepClone().AsObject(),
        }, cancellationToken);
        if (started.IsFailure)
        {
            // workflow.no_active is treated like an unknown kind and yields None. Other start
            // errors are logged and shown as a faulted finish.
            if (started.Error.Code == "workflow.no_active") { return WorkflowHostResult.None; }
            logger.LogError("Workflow {Kind} could not start: {Code} {Message}.", kind, started.Error.Code, started.Error.Message);
            return new WorkflowHostResult
            {
                Action = WorkflowHostAction.Finished,
                Finished = new WorkflowRunFinishedModel { Kind = kind, IsFaulted = true, Message = started.Error.Message },
            };
        }
        return Present(context, kind, submitUrl, started.Value);
    }

    /// <summary>
    /// Turns an execution into a result and keeps the cookie in line with it. A suspended run gets
    /// its pointer written with a fresh six-hour expiry; any other status clears the cookie.
    /// </summary>
    private WorkflowHostResult Present(HttpContext context, string kind, string submitUrl, WorkflowExecution execution)
    {
        if (execution.Status == WorkflowInstanceStatus.Suspended)
        {
            session.Write(context, kind, execution.InstanceId, DateTimeOffset.UtcNow.Add(SessionLifetime));
            return Suspended(kind, submitUrl, execution, null);
        }

        session.Clear(context, kind);
        if (execution.Status == WorkflowInstanceStatus.Finished)
        {
            // A finished run may set a redirectUrl variable. It is followed only when IsLocalPath
            // accepts it; otherwise the finished result is returned.
            var redirect = execution.Variables?.GetString("redirectUrl");
            if (IsLocalPath(redirect))
            {
                return new WorkflowHostResult
                {
                    Action = WorkflowHostAction.Redirect,
                    RedirectUrl = redirect,
                    Variables = execution.Variables,
                    Finished = new WorkflowRunFinishedModel { Kind = kind, Outcome = execution.Outcome, RedirectUrl = redirect },
                };
            }
        }

        return new WorkflowHostResult
        {
            Action = WorkflowHostAction.Finished,
            Variables = execution.Variables,
            Finished = new WorkflowRunFinishedModel
            {
                Kind = kind,
                Outcome = execution.Outcome,
                IsFaulted = execution.Status == WorkflowInstanceStatus.Faulted,
                Message = execution.Status == WorkflowInstanceStatus.Faulted ? execution.Error.Message : null,
            },
        };
    }

    /// <summary>
    /// Builds the Step result. When the execution carries no view, a minimal view is made whose
    /// kind is the awaited step name, or "form" if there is none.
    /// </summary>
    private static WorkflowHostResult Suspended(string kind, string submitUrl, WorkflowExecution execution, string? error)
        => new()
        {
            Action = WorkflowHostAction.Step,
            Step = WorkflowViewFactory.Build(
                execution.InstanceId,
                kind,
                submitUrl,
                execution.View ?? new JsonObject { ["kind"] = execution.WaitingFor ?? "form" },
                error),
        };

    /// <summary>
    /// Caller details passed to the runtime. IpAddress is null when there is no remote address, and
    /// UserAgent is empty when the header is absent.
    /// </summary>
    private static WorkflowCallerInfo CallerOf(HttpContext context)
        => new()
        {
            IpAddress = context.Connection.RemoteIpAddress?.ToString(),
            UserAgent = context.Request.Headers.UserAgent.ToString(),
            Culture = CultureInfo.CurrentUICulture.Name,
        };

    /// <summary>
    /// Uses an ordinal comparison against the instance's DefinitionKey, so a cookie cannot resume
    /// an instance of a different kind. Mismatches are logged as warnings.
    /// </summary>
    private bool HasExpectedKind(WorkflowInstanceState instance, string requestedKind)
    {
        if (string.Equals(instance.DefinitionKey, requestedKind, StringComparison.Ordinal)) { return true; }
        logger.LogWarning(
            "Rejected workflow run pointer {InstanceId}: stored kind {StoredKind} does not match requested kind {RequestedKind}.",
            instance.Id, instance.DefinitionKey, requestedKind);
        return false;
    }

    private static bool IsLocalPath(string? target)
    {
        if (string.IsNullOrWhiteSpace(target)) { return false; }
        if (target[0] == '~' && target.Length > 1 && target[1] == '/')
        {
            return target.Length == 2 || (target[2] != '/' && target[2] != '\\');
        }
        return target[0] == '/' && (target.Length == 1 || (target[1] != '/' && target[1] != '\\'));
    }

    /// <summary>
    /// Cookie lifetime, renewed each time Present writes a suspended run.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(6);
}
