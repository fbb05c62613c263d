/*
 * Holds two small activities built on the run journal and variables. LogActivity resolves
 * placeholders in its message against the run's variables, writes the result to the journal under
 * the "author" entry and continues. FailActivity ends the step with a fault built from its code
 * and its resolved message.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

public sealed class LogSettings
{
    [Display(Name = "متن یادداشت")]
    [WorkflowField(WorkflowFieldKind.Multiline, Order = 10, Rows = 2,
        Help = "در تاریخچهٔ اجرا دیده می‌شود؛ مقدار حساس در آن ننویسید.")]
    [Required]
    [StringLength(500)]
    public string Message { get; set; } = string.Empty;
}

public sealed class LogActivity : WorkflowActivity<LogSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        LogSettings settings,
        CancellationToken cancellationToken)
    {
        // Only the message is resolved. The entry kind is fixed, so every authored note appears
        // under the same "author" key.
        context.Journal.Write("author", WorkflowExpression.Resolve(settings.Message, context.Variables));
        return ValueTask.FromResult(WorkflowStepResult.Continue());
    }
}

public sealed class FailSettings
{
    [Display(Name = "کد خطا")]
    [WorkflowField(WorkflowFieldKind.Identifier, Order = 10, Help = "کلید پایدار و ماشینی؛ مانند registration.policy_rejected")]
    [Required]
    [StringLength(128)]
    public string Code { get; set; } = "workflow.author_stopped";

    [Display(Name = "پیام خطا")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 20, Help = "برای اپراتور در تاریخچهٔ اجرا ثبت می‌شود؛ اطلاعات حساس وارد نکنید.")]
    [Required]
    [StringLength(500)]
    public string Message { get; set; } = "فرایند طبق تصمیم طراح متوقف شد.";
}

public sealed class FailActivity : WorkflowActivity<FailSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        FailSettings settings,
        CancellationToken cancellationToken)
        => ValueTask.FromResult(WorkflowStepResult.Fault(
            settings.Code.Trim(),
            WorkflowExpression.Resolve(settings.Message, context.Variables)));
}
