/*
 * Pauses a run for a set number of minutes. The first pass books a resume job for the run's
 * instance and suspends with reason "timer". The resumed pass arrives with input and just
 * continues. Test runs skip the wait and only record it in the journal.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

public sealed class DelaySettings
{
    [Display(Name = "مدت انتظار")]
    [WorkflowField(WorkflowFieldKind.DurationMinutes, Order = 10,
        Help = "اجرا این مدت متوقف می‌شود و بعد خودش ادامه می‌یابد.")]
    [Range(1, 43_200)]
    public int Minutes { get; set; } = 60;
}

/// <summary>تأخیر بادوام؛ جلسه آزاد می‌شود و دورهٔ کاری با تأخیر رزرو‌شده دوباره فعال می‌گردد.</summary>
public sealed class DelayActivity : WorkflowActivity<DelaySettings>
{
    private readonly IJobScheduleAccessor _jobs;

    public DelayActivity(IJobScheduleAccessor jobs)
    {
        _jobs = jobs;
    }

    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        DelaySettings settings,
        CancellationToken cancellationToken)
    {
        // A non-null input marks the resumed pass after the timer has fired.
        if (context.Input is not null)
            return ValueTask.FromResult(WorkflowStepResult.Continue());

        if (context.IsTestRun)
        {
            context.Journal.Write("delay.simulated",
                $"اجرای آزمایشی: {settings.Minutes} دقیقه انتظار رد شد.");
            return ValueTask.FromResult(WorkflowStepResult.Continue());
        }

        // Clamped to the same 1 to 43,200 minutes (30 days) that the Range attribute allows, so a
        // stored 0 becomes 1.
        var minutes = Math.Clamp(settings.Minutes, 1, 43_200);
        _jobs.ScheduleResume(context.Run.InstanceId, TimeSpan.FromMinutes(minutes));
        context.Journal.Write("delay.scheduled", $"اجرا برای {minutes} دقیقه متوقف شد.");
        return ValueTask.FromResult(context.SuspendWith("timer"));
    }
}
