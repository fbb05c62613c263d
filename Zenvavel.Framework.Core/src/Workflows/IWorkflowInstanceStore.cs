namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowInstanceStore
{
    Task<WorkflowInstanceState?> FindAsync(Guid instanceId, CancellationToken cancellationToken = default);

    Task<WorkflowInstanceState?> FindActiveByCorrelationAsync(string definitionKey, string correlationKey, CancellationToken cancellationToken = default);

    Task<WorkflowInstanceState> CreateAsync(WorkflowInstanceState instance, CancellationToken cancellationToken = default);

    /// <summary>Saves the run; null when another writer changed it first.</summary>
    Task<WorkflowInstanceState?> UpdateAsync(WorkflowInstanceState instance, CancellationToken cancellationToken = default);

    Task AppendJournalAsync(Guid instanceId, IReadOnlyList<WorkflowJournalEntry> entries, CancellationToken cancellationToken = default);

    /// <summary>Deletes runs completed before one cut-off and abandoned runs expired before the other; returns how many.</summary>
    Task<int> PurgeAsync(DateTimeOffset completedBefore, DateTimeOffset expiredBefore, int batchSize, CancellationToken cancellationToken = default);
}
