using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Core.Jobs;

/// <summary>
/// Serializes the execution of one workflow run: a burst first claims the run with a lease, then
/// commits its state, journal and deferred effects together under that lease.
/// </summary>
public interface IWorkflowExecutionStore
{
    /// <summary>Claims the run for <paramref name="leaseId"/>; null when another burst holds a live lease or changed the run first.</summary>
    Task<WorkflowInstanceState?> TryAcquireExecutionAsync(
        WorkflowInstanceState instance,
        Guid leaseId,
        DateTimeOffset acquiredOnUtc,
        DateTimeOffset leaseExpiresOnUtc,
        CancellationToken cancellationToken = default);

    /// <summary>Saves the run's new state with its journal and effects and releases the lease; null when the lease was lost.</summary>
    Task<WorkflowInstanceState?> CommitExecutionAsync(
        WorkflowInstanceState instance,
        Guid leaseId,
        IReadOnlyList<WorkflowJournalEntry> journalEntries,
        IReadOnlyList<WorkflowDeferredEffect> deferredEffects,
        CancellationToken cancellationToken = default);
}
