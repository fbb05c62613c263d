using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Workflows;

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
