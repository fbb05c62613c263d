/*
 * Runs one workflow step from its context and returns the step's result.
 */
namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowActivity
{
    ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, CancellationToken cancellationToken = default);
}
