/*
 * Suspends a run until an outside event resumes it with input, then optionally saves that input.
 * One wait takes two passes: the first suspends with Reason as the suspension reason. The resumed
 * pass stores the input under ResultVariable when one is named, then continues.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

public sealed class WaitSettings
{
    [Display(Name = "منتظر چه چیزی")]
    [WorkflowField(WorkflowFieldKind.Identifier, Order = 10,
        Help = "همین مقدار باید هنگام ادامه دادن ارائه شود؛ مثلاً approval")]
    [Required]
    [StringLength(64)]
    public string Reason { get; set; } = "approval";

    [Display(Name = "نام متغیر پاسخ")]
    [WorkflowField(WorkflowFieldKind.VariableName, Order = 20, Help = "پاسخ دریافتی زیر این نام در اجرا ذخیره می‌شود.")]
    [StringLength(128)]
    public string? ResultVariable { get; set; }
}

public sealed class WaitActivity : WorkflowActivity<WaitSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        WaitSettings settings,
        CancellationToken cancellationToken)
    {
        // اولین اجرا فقط توقف برای رخداد بیرونی است؛ اجرای بعدی بدنۀ پاسخ را نتیجه می‌دهد.
        if (context.Input is null)
            return ValueTask.FromResult(context.SuspendWith(settings.Reason));

        // A deep clone is stored, so the variable does not share its node with the resume input.
        // With no variable name the input is not stored.
        if (!string.IsNullOrWhiteSpace(settings.ResultVariable))
            context.Variables.Set(settings.ResultVariable, context.Input.DeepClone());
        return ValueTask.FromResult(WorkflowStepResult.Continue());
    }
}
