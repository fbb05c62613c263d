/*
 * Looks up activity descriptors: all of them, one by name, or those in one category.
 */
namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowActivityRegistry
{
    IReadOnlyCollection<WorkflowActivityDescriptor> All { get; }

    WorkflowActivityDescriptor? Find(string name);

    IReadOnlyList<WorkflowActivityDescriptor> InCategory(string category);
}
