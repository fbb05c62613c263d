/*
 * Supplies workflow kind descriptors, each describing one kind of workflow.
 */
namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowKindProvider
{
    IEnumerable<WorkflowKindDescriptor> GetKinds();
}
