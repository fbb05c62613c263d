/*
 * Starts, resumes, inspects and cancels workflow runs. StartAsync and ResumeAsync load the
 * compiled graph of the run's definition version and hand it to RunAsync. RunAsync optionally
 * leases the run, calls WalkAsync for one burst and persists the updated state with that burst's
 * journal entries. WalkAsync mutates the shared WorkflowInstanceState in place, and Finish and
 * Fault set its terminal fields. Variables pass between bursts through Protect and Unprotect,
 * which fold the suspended view and the sensitive names into the stored JSON under reserved keys.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// Runs workflow graphs: walks the compiled nodes from the start (or from the node a suspended run
/// waits on), one burst at a time, until a step suspends, completes or faults, then stores the run.
/// With an execution store the burst holds a lease and its state, journal and deferred effects are
/// committed together; test runs are walked in memory, simulate their side effects and store nothing.
/// </summary>
internal sealed class WorkflowRuntime(
    IWorkflowDefinitionStore definitions,
    IWorkflowInstanceStore instances,
    IWorkflowCompiler compiler,
    IWorkflowStateProtector protector,
    IServiceProvider services,
    IClock clock,
    ILogger<WorkflowRuntime> logger) : IWorkflowRuntime
{
    /// <summary>The most steps one burst walks, so a loop in the graph cannot run forever.</summary>
    internal const int MaxStepsPerBurst = 500;

    /// <summary>How long a burst's execution lease holds.</summary>
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(5);

    /// <summary>Reserved variables that carry a suspended run's view and its sensitive paths between bursts.</summary>
    private const string ViewVariable = "__view";
    /// <summary>
    /// Protect writes both keys next to the ordinary variables and Unprotect removes them again, so
    /// they never appear in the rebuilt WorkflowVariables.
    /// </summary>
    private const string SensitiveVariable = "__sensitive";

    /// <summary>
    /// An explicit DefinitionId takes precedence; otherwise the active definition for request.Kind
    /// is used. Test runs are walked without ever being created in the store, while real runs are
    /// created first and then run.
    /// </summary>
    public async Task<Result<WorkflowExecution>> StartAsync(WorkflowStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var definition = request.DefinitionId is { } definitionId
            ? await definitions.FindAsync(definitionId, cancellationToken).ConfigureAwait(false)
            : await definitions.FindActiveAsync(request.Kind, cancellationToken).ConfigureAwait(false);
        if (definition is null)
        {
            // The error differs by lookup: a kind with no active definition gets
            // workflow.no_active, while a missing explicit id gets DefinitionNotFound.
            return Result.Failure<WorkflowExecution>(request.DefinitionId is null
                ? new Error("workflow.no_active", "برای «" + request.Kind + "» ورک‌فلوی فعالی وجود ندارد.")
                : WorkflowErrors.DefinitionNotFound);
        }

        var compiled = await compiler.GetPublishedAsync(definition.Id, definition.Version, cancellationToken).ConfigureAwait(false);
        // A compiled graph that is missing or cannot run is rejected before any instance state
        // exists.
        if (compiled is null || !compiled.CanRun)
        {
            return Result.Failure<WorkflowExecution>(WorkflowErrors.NotRunnable);
        }

        var now = clock.UtcNow;
        // The new state points at the start node, so WalkAsync's first IndexOf lookup begins
        // there. The caller's IP is kept only as a hash, or as null when absent.
        var state = new WorkflowInstanceState
        {
            Id = Guid.NewGuid(),
            DefinitionId = definition.Id,
            DefinitionKey = definition.Kind,
            DefinitionVersion = definition.Version,
            Status = WorkflowInstanceStatus.Running,
            CurrentNodeId = compiled.Nodes[compiled.StartIndex].Id,
            IpHash = HashIp(request.Caller?.IpAddress),
            StartedOnUtc = now,
        };
        // The input is deep-cloned so that changes made during the walk do not alter the request's
        // JsonObject. A null input starts the run with an empty object.
        var variables = new WorkflowVariables(request.Input?.DeepClone().AsObject() ?? new JsonObject());

        if (request.IsTestRun)
        {
            // With deferEffects false, activities see SupportsDeferredEffects as false, and the
            // test state is returned but never stored.
            var burst = await WalkAsync(compiled, state, variables, null, request.Caller, isTestRun: true, deferEffects: false, cancellationToken)
                .ConfigureAwait(false);
            return Result.Success(ToExecution(state, variables, burst.View, burst.Journal.Entries));
        }

        // The created record already holds the protected initial variables, with no view; RunAsync
        // overwrites them after the burst.
        state.VariablesJson = Protect(variables, view: null);
        // The stored instance replaces the local copy, and RunAsync then leases and updates it.
        state = await instances.CreateAsync(state, cancellationToken).ConfigureAwait(false);
        return await RunAsync(compiled, state, variables, null, request.Caller, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The guards run in order: the run must exist, be suspended, wait for exactly this ordinal
    /// key, and not have expired. The graph is then loaded by the run's own DefinitionVersion, so a
    /// resumed run keeps walking the version it started on.
    /// </summary>
    public async Task<Result<WorkflowExecution>> ResumeAsync(Guid instanceId, string waitingFor, JsonObject input, WorkflowCallerInfo? caller,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var state = await instances.FindAsync(instanceId, cancellationToken).ConfigureAwait(false);
        if (state is null)
        {
            return Result.Failure<WorkflowExecution>(new Error("workflow.run_not_found", "این اجرا پیدا نشد یا پاک شده است."));
        }

        if (state.Status != WorkflowInstanceStatus.Suspended)
        {
            return Result.Failure<WorkflowExecution>(new Error("workflow.not_suspended", "این اجرا منتظر ورودی نیست."));
        }

        if (!string.Equals(state.WaitingFor, waitingFor, StringComparison.Ordinal))
        {
            return Result.Failure<WorkflowExecution>(new Error("workflow.unexpected_input", "این اجرا منتظر ورودی دیگری است."));
        }

        // An expiry equal to the current time already counts as expired, and a null ExpiresOnUtc
        // never expires.
        if (state.ExpiresOnUtc is { } expires && expires <= clock.UtcNow)
        {
            return Result.Failure<WorkflowExecution>(new Error("workflow.expired", "مهلت این اجرا به پایان رسیده است."));
        }

        var compiled = await compiler.GetPublishedAsync(state.DefinitionId, state.DefinitionVersion, cancellationToken).ConfigureAwait(false);
        if (compiled is null)
        {
            return Result.Failure<WorkflowExecution>(WorkflowErrors.DefinitionNotFound);
        }

        // The stored view is discarded here, and the new input goes to the first node walked.
        var (variables, _) = Unprotect(state);
        return await RunAsync(compiled, state, variables, input, caller, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<WorkflowExecution>> GetCurrentAsync(Guid instanceId, CancellationToken cancellationToken = default)
    {
        var state = await instances.FindAsync(instanceId, cancellationToken).ConfigureAwait(false);
        if (state is null)
        {
            return Result.Failure<WorkflowExecution>(new Error("workflow.run_not_found", "این اجرا پیدا نشد یا پاک شده است."));
        }

        // Reads the state without walking, so the result carries the stored view and an empty
        // journal.
        var (variables, view) = Unprotect(state);
        return Result.Success(ToExecution(state, variables, view, []));
    }

    public async Task<Result> CancelAsync(Guid instanceId, string reason, CancellationToken cancellationToken = default)
    {
        var state = await instances.FindAsync(instanceId, cancellationToken).ConfigureAwait(false);
        if (state is null)
        {
            return Result.Failure(new Error("workflow.run_not_found", "این اجرا پیدا نشد یا پاک شده است."));
        }

        // Only Finished and Faulted count as terminal here, so a Running or Suspended run can be
        // cancelled. The cancellation is recorded as a fault with code workflow.cancelled and the
        // given reason.
        if (state.Status is WorkflowInstanceStatus.Finished or WorkflowInstanceStatus.Faulted)
        {
            return Result.Failure(new Error("workflow.already_finished", "این اجرا پیش از این تمام شده است."));
        }

        var now = clock.UtcNow;
        state.Status = WorkflowInstanceStatus.Faulted;
        state.FaultCode = "workflow.cancelled";
        state.FaultMessage = reason;
        state.WaitingFor = null;
        state.UpdatedOnUtc = now;
        state.CompletedOnUtc = now;
        // A null update result is reported as Concurrent, and the journal entry is appended only
        // after the update succeeds.
        if (await instances.UpdateAsync(state, cancellationToken).ConfigureAwait(false) is null)
        {
            return Result.Failure(WorkflowErrors.Concurrent);
        }

        await instances.AppendJournalAsync(state.Id,
            [new WorkflowJournalEntry(state.CurrentNodeId ?? string.Empty, "cancelled", "اجرا لغو شد: " + reason, now, null)],
            cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Walks one burst of a stored run and saves it, under a lease when the store offers one.</summary>
    private async Task<Result<WorkflowExecution>> RunAsync(CompiledWorkflow compiled, WorkflowInstanceState state, WorkflowVariables variables,
        JsonObject? input, WorkflowCallerInfo? caller, CancellationToken cancellationToken)
    {
        // Leasing and a combined commit are used only when the instance store also implements
        // IWorkflowExecutionStore.
        var execution = instances as IWorkflowExecutionStore;
        var leaseId = Guid.NewGuid();
        if (execution is not null)
        {
            var now = clock.UtcNow;
            // The lease lasts LeaseDuration from now. A null result is reported as Concurrent, and
            // nothing is walked.
            var leased = await execution.TryAcquireExecutionAsync(state, leaseId, now, now + LeaseDuration, cancellationToken).ConfigureAwait(false);
            if (leased is null)
            {
                return Result.Failure<WorkflowExecution>(WorkflowErrors.Concurrent);
            }

            // The walk continues with the state the store returned, not the caller's copy.
            state = leased;
        }

        // Effects are deferred only when an execution store exists to commit them together with
        // the state.
        var burst = await WalkAsync(compiled, state, variables, input, caller, isTestRun: false, deferEffects: execution is not null, cancellationToken)
            .ConfigureAwait(false);
        // The view from a suspending step is stored with the variables; a finished or faulted
        // burst has a null view, so no view is stored.
        state.VariablesJson = Protect(variables, burst.View);
        state.UpdatedOnUtc = clock.UtcNow;

        WorkflowInstanceState? saved;
        if (execution is not null)
        {
            // The lease id, state, journal entries and effects go to the store in one call.
            saved = await execution.CommitExecutionAsync(state, leaseId, burst.Journal.Entries, burst.Effects, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Without an execution store, the journal is appended only after the state update
            // succeeds.
            saved = await instances.UpdateAsync(state, cancellationToken).ConfigureAwait(false);
            if (saved is not null)
            {
                await instances.AppendJournalAsync(state.Id, burst.Journal.Entries, cancellationToken).ConfigureAwait(false);
            }
        }

        // A null save becomes Concurrent; otherwise the returned execution is built from the saved
        // state.
        return saved is null
            ? Result.Failure<WorkflowExecution>(WorkflowErrors.Concurrent)
            : Result.Success(ToExecution(saved, variables, burst.View, burst.Journal.Entries));
    }

    /// <summary>Runs nodes from the run's current node until one suspends, completes or faults; updates <paramref name="state"/> in place.</summary>
    private async Task<Burst> WalkAsync(CompiledWorkflow compiled, WorkflowInstanceState state, WorkflowVariables variables, JsonObject? input,
        WorkflowCallerInfo? caller, bool isTestRun, bool deferEffects, CancellationToken cancellationToken)
    {
        // Each burst gets a fresh journal and effect list, so both hold only this burst's steps.
        var journal = new WorkflowJournal(enabled: true, clock);
        var effects = new List<WorkflowDeferredEffect>();
        // The run key joins the 32-hex-digit id with TotalSteps as it stands when the burst
        // begins. A run that took 7 steps in its first burst therefore gets id:0 on that burst and
        // id:7 on the next.
        var run = new WorkflowRunInfo(state.Id, $"{state.Id:N}:{state.TotalSteps}", caller?.IpAddress, caller?.Culture);
        var index = IndexOf(compiled, state.CurrentNodeId);
        // WaitingFor is cleared up front, and only a Defer result sets it again.
        state.WaitingFor = null;

        for (var steps = 0; ; steps++)
        {
            // IndexOf returns -1 for an unknown stored node or Jump target. The fault then names
            // state.CurrentNodeId, which is still the node that jumped, or the stored node on
            // entry.
            if (index < 0)
            {
                return Fault(state, journal, effects, state.CurrentNodeId ?? string.Empty, "workflow.node_missing", "گرهٔ بعدی در نمودار پیدا نشد.");
            }

            var node = compiled.Nodes[index];
            state.CurrentNodeId = node.Id;
            // The check runs at steps == 500 after 500 steps have executed, and it comes after
            // CurrentNodeId is set, so the fault names the node that would have been step 501.
            if (steps >= MaxStepsPerBurst)
            {
                return Fault(state, journal, effects, node.Id, "workflow.too_many_steps", "اجرا از سقف گام‌های مجاز گذشت؛ احتمالاً نمودار حلقهٔ بی‌پایان دارد.");
            }

            var context = new WorkflowActivityContext
            {
                Node = node,
                Variables = variables,
                Journal = journal.For(node.Id),
                Run = run,
                Services = services,
                Input = input,
                IsTestRun = isTestRun,
                SupportsDeferredEffects = deferEffects,
            };
            // Only the first node walked in a burst receives the input; later nodes see null.
            input = null;

            var started = Stopwatch.GetTimestamp();
            WorkflowStepResult result;
            try
            {
                // A disabled node is never instantiated: it continues through the default port.
                result = node.Enabled
                    ? await Activate(node).ExecuteAsync(context, cancellationToken).ConfigureAwait(false)
                    : WorkflowStepResult.Continue(WorkflowPort.Default.Name);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // OperationCanceledException escapes WalkAsync unchanged. Any other exception is
                // logged and becomes a step fault whose message carries only the node title, not
                // the exception text.
                logger.LogError(exception, "Workflow run {InstanceId} failed at node {NodeId}.", state.Id, node.Id);
                result = WorkflowStepResult.Fault("workflow.step_failed", $"گام «{node.Title}» با خطا روبه‌رو شد.");
            }

            // Every step, including disabled and faulted ones, is journaled and counted before its
            // result is acted on. Effects gathered on a faulting step are later cleared by Fault.
            journal.WriteStep(node, result, Stopwatch.GetElapsedTime(started));
            effects.AddRange(context.DeferredEffects);
            state.TotalSteps++;

            switch (result.Action)
            {
                case WorkflowStepAction.Continue:
                    // A null port falls back to the default port name. A name the node lacks, or a
                    // target of -1, finishes the run with a null outcome.
                    if (!node.PortOrdinals.TryGetValue(result.Port ?? WorkflowPort.Default.Name, out var port) || node.PortTargets[port] < 0)
                    {
                        // An unconnected port ends the graph: the run is done.
                        return Finish(state, journal, effects, outcome: null);
                    }

                    index = node.PortTargets[port];
                    break;
                case WorkflowStepAction.Jump:
                    // A Jump target that is not found yields -1, which faults on the next
                    // iteration.
                    index = IndexOf(compiled, result.TargetNodeId);
                    break;
                case WorkflowStepAction.Defer:
                    // Outcome doubles as the key that ResumeAsync compares against waitingFor. The
                    // step's view travels back in the Burst for Protect to store.
                    state.Status = WorkflowInstanceStatus.Suspended;
                    state.WaitingFor = result.Outcome;
                    return new Burst(journal, effects, result.View);
                case WorkflowStepAction.Complete:
                    return Finish(state, journal, effects, result.Outcome);
                default:
                    // This covers Fault and any other action. The node is already journaled by
                    // WriteStep, hence journaled: true.
                    var error = result.Error ?? new Error("workflow.step_failed", "گام با خطا پایان یافت.");
                    return Fault(state, journal, effects, node.Id, error.Code, error.Message, journaled: true);
            }
        }
    }

    private IWorkflowActivity Activate(CompiledWorkflowNode node)
    {
        // The activity is resolved from the container, or constructed with its constructor
        // dependencies supplied from services.
        return (IWorkflowActivity)ActivatorUtilities.GetServiceOrCreateInstance(services, node.Descriptor.ActivityType);
    }

    private Burst Finish(WorkflowInstanceState state, WorkflowJournal journal, List<WorkflowDeferredEffect> effects, string? outcome)
    {
        state.Status = WorkflowInstanceStatus.Finished;
        state.Outcome = outcome;
        state.CompletedOnUtc = clock.UtcNow;
        // No view is kept once a run finishes, so Protect stores no view for it.
        return new Burst(journal, effects, null);
    }

    private Burst Fault(WorkflowInstanceState state, WorkflowJournal journal, List<WorkflowDeferredEffect> effects, string nodeId,
        string code, string message, bool journaled = false)
    {
        // Runtime faults such as a missing node or the step limit have no step entry yet, so the
        // fault is written here.
        if (!journaled)
        {
            journal.Write(nodeId, code, message);
        }

        state.Status = WorkflowInstanceStatus.Faulted;
        state.FaultCode = code;
        state.FaultMessage = message;
        state.CompletedOnUtc = clock.UtcNow;
        // A faulted burst delivers none of its effects.
        effects.Clear();
        return new Burst(journal, effects, null);
    }

    private static int IndexOf(CompiledWorkflow compiled, string? nodeId)
    {
        // This is a linear ordinal search that returns -1 when no node id matches.
        for (var index = 0; index < compiled.Nodes.Count; index++)
        {
            if (string.Equals(compiled.Nodes[index].Id, nodeId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private string Protect(WorkflowVariables variables, JsonObject? view)
    {
        // The round-trip through ToJson yields a separate JsonObject, so adding the reserved keys
        // leaves the variables untouched.
        var root = JsonNode.Parse(variables.ToJson())!.AsObject();
        if (view is not null)
        {
            root[ViewVariable] = view.DeepClone();
        }

        if (variables.SensitiveNames.Count > 0)
        {
            // The names are saved as a JSON array so Unprotect can rebuild the sensitive list; the
            // protector also receives them directly.
            root[SensitiveVariable] = new JsonArray([.. variables.SensitiveNames.Select(name => (JsonNode?)name)]);
        }

        return protector.Protect(root.ToJsonString(), variables.SensitiveNames);
    }

    private (WorkflowVariables Variables, JsonObject? View) Unprotect(WorkflowInstanceState state)
    {
        // The root is built by calling ToRedactedJson on the parsed, unprotected text, and the
        // reserved keys are then lifted out of it.
        var root = WorkflowVariables.Parse(protector.Unprotect(state.VariablesJson)).ToRedactedJson();
        var view = root[ViewVariable] as JsonObject;
        root.Remove(ViewVariable);
        // A missing key gives an empty list, and null or non-string entries are dropped by
        // OfType<string>.
        var sensitive = root[SensitiveVariable] is JsonArray names
            ? names.Select(name => name?.GetValue<string>()).OfType<string>().ToList()
            : [];
        root.Remove(SensitiveVariable);
        view = view?.DeepClone().AsObject();
        return (new WorkflowVariables(root, sensitive), view);
    }

    /// <summary>
    /// A run that has not faulted carries an Error with an empty code and message rather than null.
    /// </summary>
    private static WorkflowExecution ToExecution(WorkflowInstanceState state, WorkflowVariables variables, JsonObject? view,
        IReadOnlyList<WorkflowJournalEntry> journal) => new()
    {
        InstanceId = state.Id,
        Status = state.Status,
        CurrentNodeId = state.CurrentNodeId,
        WaitingFor = state.WaitingFor,
        Outcome = state.Outcome,
        View = view,
        Variables = variables,
        Error = state.Status == WorkflowInstanceStatus.Faulted
            ? new Error(state.FaultCode ?? "workflow.faulted", state.FaultMessage ?? string.Empty)
            : new Error(string.Empty, string.Empty),
        Journal = journal,
    };

    /// <summary>
    /// A blank address yields null; any other address gives the lowercase hex SHA-256 of its UTF-8
    /// bytes, 64 characters long.
    /// </summary>
    private static string? HashIp(string? ipAddress) =>
        string.IsNullOrWhiteSpace(ipAddress) ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ipAddress)));

    /// <summary>
    /// A Burst holds what RunAsync persists after a walk: the journal, the effects to commit, and
    /// the view of a suspending step.
    /// </summary>
    private sealed record Burst(WorkflowJournal Journal, List<WorkflowDeferredEffect> Effects, JsonObject? View);
}
