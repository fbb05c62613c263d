namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowKindRegistry
{
    IReadOnlyCollection<WorkflowKindDescriptor> All { get; }

    /// <summary>By key, else by slug; case-insensitive.</summary>
    WorkflowKindDescriptor? Find(string key);
}
