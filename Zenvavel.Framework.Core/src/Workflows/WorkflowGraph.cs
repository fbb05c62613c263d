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
