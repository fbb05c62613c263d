/*
 * Looks up a value in a named data source and stores what it finds in a run variable.
 * LookupActivity resolves the source through the registry with the run's services, resolves the
 * value expression and asks the source to find it. A hit becomes a JSON object with value, label
 * and parent under ResultVariable, and the run continues normally. A blank value or a miss sends
 * the run to the not-found port.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

public sealed class LookupSettings
{
    [Display(Name = "منبع داده")]
    [WorkflowField(WorkflowFieldKind.DataSource, Order = 10,
        Help = "جدول‌هایی که هسته یا افزونه‌ها در اختیار ورک‌فلو گذاشته‌اند.")]
    [Required]
    [StringLength(128)]
    public string Source { get; set; } = string.Empty;

    [Display(Name = "مقدار")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 20, Help = "شناسه‌ای که می‌خواهید معنی‌اش را پیدا کنید.")]
    [StringLength(512)]
    public string Value { get; set; } = string.Empty;

    [Display(Name = "متغیر نتیجه")]
    [WorkflowField(WorkflowFieldKind.VariableName, Order = 30,
        Help = "نتیجه به شکل {نام، شناسه} زیر این نام ذخیره می‌شود.")]
    [Required]
    [StringLength(128)]
    public string ResultVariable { get; set; } = "lookup";
}

public sealed class LookupActivity : WorkflowActivity<LookupSettings>
{
    public const string NotFoundPort = "not-found";

    private readonly IWorkflowDataSourceRegistry _sources;

    public LookupActivity(IWorkflowDataSourceRegistry sources)
    {
        _sources = sources;
    }

    protected override async ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        LookupSettings settings,
        CancellationToken cancellationToken)
    {
        var source = _sources.Resolve(context.Services, settings.Source);
        // A source that can't be resolved faults the step instead of taking the not-found port.
        // This keeps it apart from a value that simply has no match.
        if (source is null)
            return WorkflowStepResult.Fault("lookup.source_missing", $"منبع داده «{settings.Source}» در دسترس نیست؛ شاید افزونهٔ آن غیرفعال شده باشد.");
        var value = WorkflowExpression.Value(settings.Value, context.Variables);
        // Blank input skips both the source call and the journal entry.
        if (string.IsNullOrWhiteSpace(value))
            return WorkflowStepResult.Continue(NotFoundPort);
        if (await source.FindAsync(value, cancellationToken).ConfigureAwait(false) is not { } item)
        {
            // Only the source name is journaled, not the value that was searched for.
            context.Journal.Write("lookup.miss", $"مقداری برای «{settings.Source}» یافت نشد.");
            return WorkflowStepResult.Continue(NotFoundPort);
        }

        context.Variables.Set(settings.ResultVariable, new JsonObject
        {
            ["value"] = item.Value,
            ["label"] = item.Label,
            ["parent"] = item.ParentValue
        });
        return WorkflowStepResult.Continue();
    }
}
