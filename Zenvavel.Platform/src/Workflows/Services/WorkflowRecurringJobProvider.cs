using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Scheduling;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>
/// Exposes the recurring jobs of the workflow engine through <see cref="IRecurringJobProvider"/>:
/// the retention purge and the effect-outbox pass.
/// </summary>
/// <remarks>
/// Both schedules come from <see cref="CronExpressions"/>. The retention purge runs every
/// 6 hours, and the outbox pass runs every minute.
/// </remarks>
internal sealed class WorkflowRecurringJobProvider : IRecurringJobProvider
{
    /// <inheritdoc />
    public IEnumerable<RecurringJobDefinition> GetRecurringJobs()
    {
        // The name and display text repeat the attributes on WorkflowRetentionJob; changing one
        // without the other makes them disagree.
        yield return new RecurringJobDefinition(
            "workflows.retention",
            typeof(WorkflowRetentionJob),
            CronExpressions.HourInterval(6, 0))
        {
            DisplayName = "پاک\u200Cسازی اجراهای ورک\u200Cفلو"
        };

        // The display text spells the zero-width non-joiner as an escape, whereas the retention
        // job's attribute embeds the character directly.
        yield return new RecurringJobDefinition(
            "workflows.effect-outbox",
            typeof(WorkflowEffectOutboxJob),
            CronExpressions.EveryMinute())
        {
            DisplayName = "بازیابی خروجی\u200Cهای ورک\u200Cفلو"
        };
    }
}
