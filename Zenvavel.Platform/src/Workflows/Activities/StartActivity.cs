/*
 * Entry step of a workflow: it ignores its context and always continues with the "out" value.
 */
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

/// <summary>Structural only; deliberately has no dedicated settings model.</summary>
public sealed class StartActivity : IWorkflowActivity
{
    public ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(WorkflowStepResult.Continue("out"));
}
