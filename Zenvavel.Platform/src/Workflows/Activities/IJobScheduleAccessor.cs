namespace Zenvavel.Platform.Features.Workflows.Activities;

/// <summary>
/// The seam through which the engine asks higher layers to take up scheduling work.
/// </summary>
/// <remarks>
/// Kept tiny and free of job-scheduler details on purpose: the engine must never
/// depend upward on platform scheduling internals, and an effect with no scheduler
/// attached is simply deferred for a later runner pass.
/// </remarks>
public interface IJobScheduleAccessor
{
    /// <summary>Asks for a delayed resume of a suspended run.</summary>
    void ScheduleResume(Guid instanceId, TimeSpan delay);
}
