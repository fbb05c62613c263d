/*
 * Defines the workflow's final step. Its settings hold one outcome key, at most 128 characters and
 * "completed" by default, and ExecuteAsync returns that key unchanged as a completed step result.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

public sealed class EndSettings
{
    [Display(Name = "نتیجهٔ پایان")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 10, Help = "کلید ماشینی؛ فرایند فراخوان بر اساس آن تصمیم می‌گیرد.")]
    [StringLength(128)]
    public string Outcome { get; set; } = "completed";
}

public sealed class EndActivity : WorkflowActivity<EndSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, EndSettings settings, CancellationToken cancellationToken)
        => ValueTask.FromResult(WorkflowStepResult.Complete(settings.Outcome));
}
