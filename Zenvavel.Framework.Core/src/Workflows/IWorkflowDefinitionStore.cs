/*
 * Reads stored workflow definition versions by record id, by a kind's active version, or by
 * definition id and version number; each nullable result is null when nothing matches.
 */
namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowDefinitionStore
{
    Task<WorkflowDefinitionRecord?> FindAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>The active version of a kind.</summary>
    Task<WorkflowDefinitionRecord?> FindActiveAsync(string kind, CancellationToken cancellationToken = default);

    Task<WorkflowDefinitionRecord?> FindVersionAsync(Guid definitionId, int version, CancellationToken cancellationToken = default);
}
