namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A graph resolved for running: nodes by index, ports mapped to target indexes, the start chosen.</summary>
public sealed class CompiledWorkflow
{
    public CompiledWorkflow(
        Guid definitionId,
        string definitionKey,
        int version,
        IReadOnlyList<CompiledWorkflowNode> nodes,
        int startIndex,
        IReadOnlyList<WorkflowVariableDeclaration> variables,
        IReadOnlyList<WorkflowDiagnostic> diagnostics)
    {
        DefinitionId = definitionId;
        DefinitionKey = definitionKey;
        Version = version;
        Nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
        StartIndex = startIndex;
        Variables = variables ?? [];
        Diagnostics = diagnostics ?? [];
    }

    public Guid DefinitionId { get; }

    public string DefinitionKey { get; }

    public int Version { get; }

    public IReadOnlyList<CompiledWorkflowNode> Nodes { get; }

    /// <summary>The start node's index, or -1 when there is none.</summary>
    public int StartIndex { get; }

    public IReadOnlyList<WorkflowVariableDeclaration> Variables { get; }

    public IReadOnlyList<WorkflowDiagnostic> Diagnostics { get; }

    /// <summary>A graph runs only with a start node and no error diagnostic.</summary>
    public bool CanRun =>
        StartIndex >= 0 && StartIndex < Nodes.Count
        && Diagnostics.All(diagnostic => diagnostic.Severity != WorkflowDiagnosticSeverity.Error);
}
