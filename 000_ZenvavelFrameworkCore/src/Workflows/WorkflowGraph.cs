using System.Text.Json;

namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A workflow as the editor authors and stores it.</summary>
public sealed class WorkflowGraph
{
    public IReadOnlyList<WorkflowNode> Nodes { get; init; } = [];

    public IReadOnlyList<WorkflowEdge> Edges { get; init; } = [];

    /// <summary>The node a run begins at; when unset, the graph's only trigger.</summary>
    public string? StartNodeId { get; init; }

    public IReadOnlyList<WorkflowVariableDeclaration> Variables { get; init; } = [];
}

public sealed class WorkflowNode
{
    public string Id { get; init; } = string.Empty;

    /// <summary>The activity name, e.g. <c>core.start</c>.</summary>
    public string Activity { get; init; } = string.Empty;

    public string? Title { get; init; }

    /// <summary>The activity's settings as authored, bound at compile time.</summary>
    public JsonElement? Settings { get; init; }

    public bool Enabled { get; init; } = true;

    public double X { get; init; }

    public double Y { get; init; }
}

/// <summary>Leads from a port of one node to another node.</summary>
public sealed class WorkflowEdge
{
    public string From { get; init; } = string.Empty;

    public string? Port { get; init; }

    public string To { get; init; } = string.Empty;
}

/// <summary>A variable a workflow kind or activity provides to the steps after it.</summary>
public sealed record WorkflowVariableDeclaration
{
    public required string Name { get; init; }

    public string? DisplayName { get; init; }

    public string? Description { get; init; }
}
