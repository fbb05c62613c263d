using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// Placeholder for a node whose activity is no longer registered — typically because
/// the extension that owned it was uninstalled while a published workflow still
/// references it. Publishing already refuses to touch unknown activities, so this
/// only ever shows up for graphs published before the activity went away; the run
/// then stops with a clear reason instead of the engine giving up on the graph.
/// </summary>
internal sealed class MissingActivity : IWorkflowActivity
{
    /// <summary>
    /// Keeps the missing activity's name so the node still carries what the graph stored. Only the
    /// default port is offered, so edges from any other port are dropped at compile with a warning.
    /// </summary>
    public static WorkflowActivityDescriptor DescriptorFor(string activityName)
    {
        return new WorkflowActivityDescriptor
        {
            Name = activityName,
            DisplayName = "ابزار ناشناخته (" + activityName + ")",
            Description = "این ابزار روی سایت ثبت نشده است؛ احتمالاً افزونهٔ آن غیرفعال یا حذف شده.",
            Category = "general",
            Icon = "ri-question-line",
            ActivityType = typeof(MissingActivity),
            Ports = [WorkflowPort.Default]
        };
    }

    public ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Returns a fault instead of throwing, so the run stops with this message naming the
        // missing activity.
        return ValueTask.FromResult<WorkflowStepResult>(WorkflowStepResult.Fault(
            new Error("workflow.activity_missing",
                "ابزار «" + context.Node.ActivityName + "» روی این سایت وجود ندارد.")));
    }
}
