namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A list of values steps can look up (e.g. provinces).</summary>
public interface IWorkflowDataSource
{
    string Key { get; }

    string DisplayName { get; }

    string Description { get; }

    /// <summary>Items have parents in the same or another source.</summary>
    bool IsHierarchical { get; }

    Task<IReadOnlyList<WorkflowDataItem>> ListAsync(string? search, string? parentValue, int take, CancellationToken cancellationToken = default);

    Task<WorkflowDataItem?> FindAsync(string value, CancellationToken cancellationToken = default);
}
