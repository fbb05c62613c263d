/*
 * Supplies workflow activity descriptors, each describing one kind of step.
 */
namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowActivityProvider
{
    IEnumerable<WorkflowActivityDescriptor> GetActivities();
}
