using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// Fallbacks that keep the workflow engine usable on a site with no database, so the
/// admin area can still open with every extension off. They behave the way an empty,
/// read-only store does: nothing can be found, and nothing can be written.
/// </summary>
internal sealed class NullWorkflowDefinitionStore : IWorkflowDefinitionStore
{
    /// <summary>
    /// Lookups always report "not found", so callers take their normal missing-definition path.
    /// </summary>
    public Task<WorkflowDefinitionRecord?> FindAsync(Guid id, CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowDefinitionRecord?>(null);

    public Task<WorkflowDefinitionRecord?> FindActiveAsync(string kind, CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowDefinitionRecord?>(null);

    public Task<WorkflowDefinitionRecord?> FindVersionAsync(Guid definitionId, int version,
        CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowDefinitionRecord?>(null);
}

internal sealed class NullWorkflowInstanceStore : IWorkflowInstanceStore
{
    public Task<WorkflowInstanceState?> FindAsync(Guid instanceId, CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowInstanceState?>(null);

    public Task<WorkflowInstanceState?> FindActiveByCorrelationAsync(string definitionKey, string correlationKey,
        CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowInstanceState?>(null);

    /// <summary>
    /// Writes throw instead of pretending to succeed, so a run is never treated as started or saved
    /// when nothing was stored.
    /// </summary>
    public Task<WorkflowInstanceState> CreateAsync(WorkflowInstanceState instance,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("No database is configured for this site yet; a workflow run cannot be created.");

    public Task<WorkflowInstanceState> UpdateAsync(WorkflowInstanceState instance,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("No database is configured for this site yet; a workflow run cannot be updated.");

    public Task AppendJournalAsync(Guid instanceId, IReadOnlyList<WorkflowJournalEntry> entries,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("No database is configured for this site yet; a workflow run cannot be journaled.");

    /// <summary>
    /// Nothing is ever stored, so there is nothing to purge and zero removed rows is reported.
    /// </summary>
    public Task<int> PurgeAsync(DateTimeOffset completedBefore, DateTimeOffset expiredBefore, int batchSize,
        CancellationToken cancellationToken = default)
        => Task.FromResult(0);
}

/// <summary>Stores run variables untouched until an encryption provider is configured.</summary>
internal sealed class PassthroughWorkflowStateProtector : IWorkflowStateProtector
{
    /// <summary>
    /// sensitiveNames is ignored and the JSON is stored as given; Unprotect mirrors this by
    /// returning its input unchanged, so the two stay exact inverses.
    /// </summary>
    public string Protect(string variablesJson, IReadOnlyCollection<string> sensitiveNames) => variablesJson;
    public string Unprotect(string variablesJson) => variablesJson;
}
