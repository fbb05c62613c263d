/*
 * Writes or deletes named variables in the current run's state. SetVariableActivity resolves
 * placeholders in Value against the run's variables and stores the result as either a plain or a
 * sensitive variable. RemoveVariableActivity removes a variable by name. Both return Continue in
 * every branch.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

public sealed class SetVariableSettings
{
    [Display(Name = "نام متغیر")]
    [WorkflowField(WorkflowFieldKind.VariableName, Order = 10)]
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "مقدار")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 20, Help = "متن ثابت یا ترکیبی مثل «{{form.firstName}} عزیز»")]
    [StringLength(2000)]
    public string? Value { get; set; }

    [Display(Name = "مقدار حساس است")]
    [WorkflowField(WorkflowFieldKind.Boolean, Order = 30,
        Help = "رمزنگاری در پایگاه داده و حذف از تاریخچهٔ اجرا. یک‌طرفه است و بعداً قابل برداشتن نیست.")]
    public bool IsSensitive { get; set; }
}

public sealed class SetVariableActivity : WorkflowActivity<SetVariableSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        SetVariableSettings settings,
        CancellationToken cancellationToken)
    {
        // A blank name makes the step a no-op rather than a fault, so the run still moves on
        // without writing anything.
        if (string.IsNullOrWhiteSpace(settings.Name))
            return ValueTask.FromResult(WorkflowStepResult.Continue());
        var resolved = WorkflowExpression.Resolve(settings.Value, context.Variables);
        // IsSensitive only chooses SetSensitive over Set. The same name and the same resolved
        // value are written either way.
        if (settings.IsSensitive) context.Variables.SetSensitive(settings.Name, resolved);
        else context.Variables.Set(settings.Name, resolved);
        return ValueTask.FromResult(WorkflowStepResult.Continue());
    }
}

public sealed class RemoveVariableSettings
{
    [Display(Name = "نام متغیر")]
    [WorkflowField(WorkflowFieldKind.VariableName, Order = 10,
        Help = "مقدار این مسیر از اجرای جاری پاک می‌شود؛ علامت حساس‌بودن آن برای ایمنی حفظ می‌شود.")]
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = string.Empty;
}

/// <summary>پاک‌کردن انحصاری یک متغیر از وضعیت همین اجرا؛ تعریف جریان‌کار عوض نمی‌شود.</summary>
public sealed class RemoveVariableActivity : WorkflowActivity<RemoveVariableSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        RemoveVariableSettings settings,
        CancellationToken cancellationToken)
    {
        // Unlike SetVariableActivity there is no blank-name check here. The name goes straight to
        // Remove as given.
        context.Variables.Remove(settings.Name);
        return ValueTask.FromResult(WorkflowStepResult.Continue());
    }
}
