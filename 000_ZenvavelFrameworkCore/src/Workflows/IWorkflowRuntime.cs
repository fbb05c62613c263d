using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Starts, resumes and cancels workflow runs.</summary>
public interface IWorkflowRuntime
{
    Task<Result<WorkflowExecution>> StartAsync(WorkflowStartRequest request, CancellationToken cancellationToken = default);

    /// <summary>Continues a suspended run with input for what it waits for.</summary>
    Task<Result<WorkflowExecution>> ResumeAsync(Guid instanceId, string waitingFor, JsonObject input, WorkflowCallerInfo? caller, CancellationToken cancellationToken = default);

    Task<Result<WorkflowExecution>> GetCurrentAsync(Guid instanceId, CancellationToken cancellationToken = default);

    Task<Result> CancelAsync(Guid instanceId, string reason, CancellationToken cancellationToken = default);
}

public sealed class WorkflowStartRequest
{
    /// <summary>The workflow kind; its active definition runs unless <see cref="DefinitionId"/> names one.</summary>
    public required string Kind { get; init; }

    public Guid? DefinitionId { get; init; }

    public JsonObject? Input { get; init; }

    public WorkflowCallerInfo? Caller { get; init; }

    public bool IsTestRun { get; init; }
}

/// <summary>Who is driving a run over the web.</summary>
public sealed class WorkflowCallerInfo
{
    public string? IpAddress { get; init; }

    public string? UserAgent { get; init; }

    public string? Culture { get; init; }
}

/// <summary>Where a run stands after a start, resume or read.</summary>
public sealed class WorkflowExecution
{
    public Guid InstanceId { get; init; }

    public WorkflowInstanceStatus Status { get; init; }

    public string? CurrentNodeId { get; init; }

    public string? WaitingFor { get; init; }

    public string? Outcome { get; init; }

    /// <summary>What a suspended run shows.</summary>
    public JsonObject? View { get; init; }

    public WorkflowVariables? Variables { get; init; }

    /// <summary>A faulted run's error; an empty code otherwise.</summary>
    public Error Error { get; init; } = new(string.Empty, string.Empty);

    public IReadOnlyList<WorkflowJournalEntry> Journal { get; init; } = [];
}

public interface IWorkflowCompiler
{
    /// <summary>Compiles a graph; problems become diagnostics, never exceptions.</summary>
    CompiledWorkflow Compile(WorkflowGraph graph, Guid definitionId, string definitionKey, int version = 0);

    /// <summary>The compiled form of a stored version, cached; null when the version does not exist.</summary>
    ValueTask<CompiledWorkflow?> GetPublishedAsync(Guid definitionId, int version, CancellationToken cancellationToken = default);

    /// <summary>Drops every cached version of a definition.</summary>
    void Invalidate(Guid definitionId);
}
