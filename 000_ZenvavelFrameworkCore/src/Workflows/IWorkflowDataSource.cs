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

public sealed record WorkflowDataItem(string Value, string Label, string? ParentValue = null);

public sealed record WorkflowDataSourceInfo(string Key, string DisplayName, string Description, bool IsHierarchical);

public interface IWorkflowDataSourceRegistry
{
    IReadOnlyCollection<string> Keys { get; }

    IReadOnlyCollection<WorkflowDataSourceInfo> All { get; }

    /// <summary>The source for a key from the given services, or null when none is registered.</summary>
    IWorkflowDataSource? Resolve(IServiceProvider services, string key);
}
