using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>Produces one scheduled archive.</summary>
/// <remarks>
/// The retention sweep runs at the very end. Sweeping before the new archive exists would
/// leave the schedule one archive short for the entire time this takes, and on a small disk
/// that window is exactly when it matters.
/// </remarks>
[JobName("backups.schedule.run"), JobDisplayName("پشتیبان‌گیری زمان‌بندی‌شده"), JobRetry(Attempts = 1), JobQueue("low")]
public sealed class BackupScheduleJob(
    PlatformDbContext dbContext,
    BackupScheduleService schedules,
    BackupEngine engine,
    BackupRunState state,
    OfflineOperationCoordinator coordinator,
    IJobService jobs,
    ILogger<BackupScheduleJob> logger) : IJob<BackupScheduleJobArgs>
{
    /// <summary>How long to wait for before trying again, when something else is already running.</summary>
    private static readonly TimeSpan DeferralDelay = TimeSpan.FromMinutes(5);

    /// <summary>How many times a run is postponed for a busy site before this window is given up.</summary>
    private const int MaxDeferrals = 6;

    /// <inheritdoc />
    public async Task ExecuteAsync(BackupScheduleJobArgs args, IJobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);

        var schedule = await dbContext.Set<BackupSchedule>()
            .FirstOrDefaultAsync(candidate => candidate.Id == args.ScheduleId, cancellationToken)
            .ConfigureAwait(false);

        if (schedule is null || !schedule.IsEnabled)
        {
            // Deleted or switched off since this was queued — take the timetable out, so a
            // schedule nobody can see does not keep producing archives.
            jobs.RemoveRecurringIfExists(BackupScheduleService.RecurringJobId(args.ScheduleId));
            logger.LogInformation("Backup schedule {ScheduleId} no longer runs; its timetable was removed.", args.ScheduleId);
            return;
        }

        // The site-wide hold is taken first; if the run state then refuses, the hold is given back
        // at once, so a busy site is never held by a run that does not start.
        if (!coordinator.TryAcquire("backup"))
        {
            Defer(args, schedule, "another offline operation holds the site");
            return;
        }

        if (!state.TryStart("پشتیبان‌گیری زمان‌بندی‌شده: " + schedule.Name))
        {
            coordinator.Release("backup");
            Defer(args, schedule, "another backup or restore is running");
            return;
        }

        // From here on the hold is released on every path, including the deliberate throw when the
        // archive fails.
        try
        {
            await RunAsync(schedule, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (state.IsRunning)
        {
            // A run that ended in neither Complete nor Fail (a throw or a cancel) is failed here.
            state.Fail("پشتیبان زمان‌بندی‌شدهٔ «" + schedule.Name + "» ناموفق بود: " + exception.Message);
            throw;
        }
        finally
        {
            coordinator.Release("backup");
        }
    }

    private async Task RunAsync(BackupSchedule schedule, CancellationToken cancellationToken)
    {
        // These are set before the archive is built, so even a failed run counts and carries its
        // time.
        schedule.LastRunUtc = DateTimeOffset.UtcNow;
        schedule.RunCount++;

        var request = schedules.ToRequest(schedule);

        var created = await engine.CreateInlineAsync(request, "زمان‌بندی «" + schedule.Name + "»", cancellationToken).ConfigureAwait(false);
        if (created.IsSuccess)
        {
            schedule.LastStatus = BackupRunStatus.Completed;
            schedule.LastError = null;
            schedule.ConsecutiveFailures = 0;

            // A missing record is tolerated; the schedule's success is still saved and retention
            // still runs.
            var record = await dbContext.Set<BackupRecord>()
                .FirstOrDefaultAsync(candidate => candidate.Id == created.Value, cancellationToken)
                .ConfigureAwait(false);
            if (record is not null)
            {
                record.IsAutomatic = true;
                record.ScheduleId = schedule.Id;
            }

            // Counters and the record's marks are saved before the sweep, so retention sees this
            // archive as belonging to the schedule.
            await SaveAsync(cancellationToken).ConfigureAwait(false);

            var removed = await schedules.ApplyRetentionAsync(schedule, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Backup schedule '{Name}' produced an archive ({Removed} old archives swept).", schedule.Name, removed);
            state.Complete("پشتیبان زمان‌بندی‌شدهٔ «" + schedule.Name + "» ساخته شد.");
            return;
        }

        schedule.LastStatus = BackupRunStatus.Failed;
        // The stored error is capped at 2000 characters; the run state, the notification and the
        // thrown exception get the full text.
        schedule.LastError = created.Error.Message.Length > 2000
            ? created.Error.Message[..2000]
            : created.Error.Message;
        schedule.ConsecutiveFailures++;

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        state.Fail("پشتیبان زمان‌بندی‌شدهٔ «" + schedule.Name + "» ناموفق بود: " + created.Error.Message);

        // After the counters are saved — notifying is the least important step.
        await schedules.NotifyFailureAsync(schedule, created.Error.Message, cancellationToken).ConfigureAwait(false);

        // Throwing is deliberate: the job then shows up as failed in the queue's own screen.
        // The next window produces another archive.
        throw new System.InvalidOperationException("Backup schedule '" + schedule.Name + "' failed: " + created.Error.Message);
    }

    private void Defer(BackupScheduleJobArgs args, BackupSchedule schedule, string reason)
    {
        // With the limit of 6 and a 5-minute wait, a window is postponed for at most about 30
        // minutes before it is skipped.
        if (args.DeferralCount >= MaxDeferrals)
        {
            // A site that stays busy should not push one archive ever later — it is skipped,
            // and the log says so.
            logger.LogWarning("Backup schedule '{Name}' was skipped: {Reason}, and it has waited long enough.", schedule.Name, reason);
            return;
        }

        // The count travels in the arguments, so each postponed copy knows how many times it has
        // already waited.
        jobs.Schedule<BackupScheduleJob, BackupScheduleJobArgs>(args with { DeferralCount = args.DeferralCount + 1 }, DeferralDelay);

        // A one-shot reschedule leaves the recurring timetable alone.
        logger.LogInformation("Backup schedule '{Name}' was postponed by {Minutes} minutes: {Reason}.", schedule.Name, DeferralDelay.TotalMinutes, reason);
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Someone saved the very schedule this was about to mark — its counters belong to
            // the next run, and letting the second writer win beats failing the whole job.
            logger.LogInformation("A backup schedule was edited while it ran; its run counters were not updated.");
            // Clearing the tracker drops the rejected changes, so a later save in this job does
            // not try to write them again.
            dbContext.ChangeTracker.Clear();
        }
    }
}
