namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowDataSourceRegistry
{
    IReadOnlyCollection<string> Keys { get; }

    IReadOnlyCollection<WorkflowDataSourceInfo> All { get; }

    /// <summary>The source for a key from the given services, or null when none is registered.</summary>
    IWorkflowDataSource? Resolve(IServiceProvider services, string key);
}
