namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowCompiler
{
    /// <summary>Compiles a graph; problems become diagnostics, never exceptions.</summary>
    CompiledWorkflow Compile(WorkflowGraph graph, Guid definitionId, string definitionKey, int version = 0);

    /// <summary>The compiled form of a stored version, cached; null when the version does not exist.</summary>
    ValueTask<CompiledWorkflow?> GetPublishedAsync(Guid definitionId, int version, CancellationToken cancellationToken = default);

    /// <summary>Drops every cached version of a definition.</summary>
    void Invalidate(Guid definitionId);
}
