/*
 * Lets an activity receive its node's bound settings typed. The public interface method checks the
 * settings' type and passes the cast instance to the subclass's protected overload.
 */
namespace Zenvavel.Framework.Core.Workflows;

/// <summary>An activity with a settings type; the node's bound settings are handed to it typed.</summary>
public abstract class WorkflowActivity<TSettings> : IWorkflowActivity
    where TSettings : class
{
    public ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A null Settings also fails this pattern, so a node with no settings throws here instead
        // of reaching the subclass.
        if (context.Node.Settings is not TSettings settings)
        {
            throw new InvalidOperationException(
                $"Workflow node '{context.Node.Id}' has no {typeof(TSettings).Name} settings bound.");
        }
        return ExecuteAsync(context, settings, cancellationToken);
    }

    protected abstract ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        TSettings settings,
        CancellationToken cancellationToken);
}
