using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Workflows;

public enum WorkflowStepAction
{
    /// <summary>Follow <see cref="WorkflowStepResult.Port"/> to the next step.</summary>
    Continue,
    /// <summary>Suspend until input for <see cref="WorkflowStepResult.Outcome"/> arrives.</summary>
    Defer,
    /// <summary>Finish the run with <see cref="WorkflowStepResult.Outcome"/>.</summary>
    Complete,
    /// <summary>Go to <see cref="WorkflowStepResult.TargetNodeId"/>.</summary>
    Jump,
    /// <summary>Stop the run with <see cref="WorkflowStepResult.Error"/>.</summary>
    Fault,
}

/// <summary>What one step tells the runtime to do next.</summary>
public sealed record WorkflowStepResult
{
    private WorkflowStepResult(WorkflowStepAction action)
    {
        Action = action;
    }

    public WorkflowStepAction Action { get; }

    public string? Port { get; private init; }

    /// <summary>The run's outcome when completing, or what a deferred step waits for.</summary>
    public string? Outcome { get; private init; }

    public string? TargetNodeId { get; private init; }

    /// <summary>What a deferred step shows while it waits (e.g. a form).</summary>
    public JsonObject? View { get; private init; }

    public Error? Error { get; private init; }

    public static WorkflowStepResult Continue(string port = "out") =>
        new(WorkflowStepAction.Continue) { Port = string.IsNullOrWhiteSpace(port) ? WorkflowPort.Default.Name : port };

    /// <summary>Continues from the <c>true</c> or <c>false</c> port.</summary>
    public static WorkflowStepResult Branch(bool condition) =>
        Continue(condition ? WorkflowPort.True.Name : WorkflowPort.False.Name);

    public static WorkflowStepResult Defer(string waitingFor, JsonObject? view = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(waitingFor);
        return new(WorkflowStepAction.Defer) { Outcome = waitingFor, View = view };
    }

    public static WorkflowStepResult Complete(string? outcome = null) =>
        new(WorkflowStepAction.Complete) { Outcome = string.IsNullOrWhiteSpace(outcome) ? null : outcome };

    public static WorkflowStepResult Jump(string targetNodeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetNodeId);
        return new(WorkflowStepAction.Jump) { TargetNodeId = targetNodeId };
    }

    public static WorkflowStepResult Fault(Error error) =>
        new(WorkflowStepAction.Fault) { Error = error ?? throw new ArgumentNullException(nameof(error)) };

    public static WorkflowStepResult Fault(string code, string message) => Fault(new Error(code, message));
}
