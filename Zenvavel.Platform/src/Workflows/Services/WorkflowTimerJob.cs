using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Features.Workflows.Activities;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>The timer's arguments: the one id the engine's own extension points carry around.</summary>
public sealed record WorkflowTimerArgs(Guid InstanceId);

/// <summary>
/// The <see cref="IJobScheduleAccessor"/>: a wait of days must not hold a worker thread, so the delay
/// is handed to the job service as a scheduled job rather than awaited in process.
/// </summary>
internal sealed class JobScheduleAccessor : IJobScheduleAccessor
{
    private readonly IJobService _jobs;

    public JobScheduleAccessor(IJobService jobs) => _jobs = jobs;

    /// <summary>
    /// Jobs go on the "low" queue, the same queue the timer job declares.
    /// </summary>
    public void ScheduleResume(Guid instanceId, TimeSpan delay) =>
        _jobs.Schedule<WorkflowTimerJob, WorkflowTimerArgs>(new WorkflowTimerArgs(instanceId), delay, "low");
}

/// <summary>Resumes one suspended run when its timer comes due.</summary>
/// <remarks>
/// Scheduled by <see cref="IJobScheduleAccessor.ScheduleResume"/> when a node raises a timer; the
/// delay is kept by the job service, not in memory.
/// </remarks>
[JobName("workflows.timer")]
[JobDisplayName("ادامهٔ اجرای زمان‌بندی‌شدهٔ ورک‌فلو")]
[JobQueue("low")]
[JobRetry(Attempts = 5)]
public sealed class WorkflowTimerJob : IJob<WorkflowTimerArgs>
{
    private readonly IWorkflowRuntime _runtime;
    private readonly IWorkflowInstanceStore _instances;
    private readonly ILogger<WorkflowTimerJob> _logger;

    public WorkflowTimerJob(IWorkflowRuntime runtime, IWorkflowInstanceStore instances, ILogger<WorkflowTimerJob> logger)
    {
        _runtime = runtime;
        _instances = instances;
        _logger = logger;
    }

    public async Task ExecuteAsync(WorkflowTimerArgs args, IJobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);

        // The store returns null for a purged or unknown run, and the timer ends without retrying.
        var instance = await _instances.FindAsync(args.InstanceId, cancellationToken).ConfigureAwait(false);
        if (instance is null)
        {
            _logger.LogDebug("Workflow run {InstanceId} is gone; its timer was dropped.", args.InstanceId);
            return;
        }

        // Only act on a timer that still owns the run. A signal may have resumed it early and a
        // fault cleaned it up — firing a second resume into either would go nowhere.
        if (instance.Status != WorkflowInstanceStatus.Suspended)
        {
            // A run that is still running may not have persisted its suspension yet. Throwing parks
            // the job in the retry loop until the suspension lands; the last attempt drops the timer
            // instead of failing once more.
            if (instance.Status == WorkflowInstanceStatus.Running && !context.IsLastAttempt)
            {
                throw new InvalidOperationException(
                    $"Workflow run {args.InstanceId} has not been persisted as suspended yet.");
            }

            _logger.LogDebug("Workflow run {InstanceId} is {Status}; its timer was dropped.", args.InstanceId, instance.Status);
            return;
        }

        // A suspended run waiting for something other than a timer belongs to another resume path,
        // so the timer must not wake it.
        if (!string.Equals(instance.WaitingFor, "timer", StringComparison.Ordinal))
        {
            _logger.LogDebug(
                "Workflow run {InstanceId} is waiting for {WaitingFor}, not a timer; its timer was dropped.",
                args.InstanceId, instance.WaitingFor);
            return;
        }

        // The resume is keyed by "timer" with an empty payload; the runtime, not this job, decides
        // whether the run still accepts it.
        var result = await _runtime.ResumeAsync(args.InstanceId, "timer", new JsonObject(), null,
            cancellationToken).ConfigureAwait(false);

        if (result.IsFailure)
        {
            // Logged rather than rethrown — a run that has since finished has nothing to retry.
            _logger.LogWarning("Workflow run {InstanceId} could not be resumed by its timer: {Code} {Message}.",
                args.InstanceId, result.Error.Code, result.Error.Message);
        }
    }
}
