using System.Text.Json;
using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Core.Workflows;

/// <summary>What a step sees while it runs.</summary>
public sealed class WorkflowActivityContext
{
    private static readonly JsonSerializerOptions EffectJson = new(JsonSerializerDefaults.Web);

    private readonly List<WorkflowDeferredEffect> _effects = [];

    public required CompiledWorkflowNode Node { get; init; }

    public required WorkflowVariables Variables { get; init; }

    public required IWorkflowJournal Journal { get; init; }

    public required WorkflowRunInfo Run { get; init; }

    /// <summary>The run's scoped services.</summary>
    public required IServiceProvider Services { get; init; }

    /// <summary>What the visitor sent when a suspended step resumes; null on the first visit.</summary>
    public JsonObject? Input { get; init; }

    /// <summary>A test run from the editor: steps simulate their side effects.</summary>
    public bool IsTestRun { get; init; }

    /// <summary>Effects may be queued to run after the step's state is committed.</summary>
    public bool SupportsDeferredEffects { get; init; }

    /// <summary>The effects queued by this step, in order.</summary>
    public IReadOnlyList<WorkflowDeferredEffect> DeferredEffects => _effects;

    /// <summary>A text value of <see cref="Input"/>; null when absent or not a single value.</summary>
    public string? InputValue(string name) =>
        Input?[name] is JsonValue value ? (value.TryGetValue<string>(out var text) ? text : value.ToJsonString()) : null;

    /// <summary>Suspends the run until input for <paramref name="waitingFor"/> arrives, showing <paramref name="view"/>.</summary>
    public WorkflowStepResult SuspendWith(string waitingFor, JsonObject? view = null) =>
        WorkflowStepResult.Defer(waitingFor, view);

    /// <summary>Queues an effect to run once the run's state is committed.</summary>
    public void DeferEffect(string kind, object payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentNullException.ThrowIfNull(payload);
        if (!SupportsDeferredEffects)
        {
            throw new InvalidOperationException("This run cannot defer effects.");
        }
        _effects.Add(new WorkflowDeferredEffect(
            kind,
            JsonSerializer.Serialize(payload, payload.GetType(), EffectJson),
            $"{Run.IdempotencyKey}:{Node.Id}:{_effects.Count}"));
    }
}
