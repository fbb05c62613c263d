using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>
/// At start-up, brings the recurring jobs in line with the schedule rows —
/// schedules edited while the site was down, added by a restore, or left behind
/// by an engine upgrade. Also removes recurring jobs that belong to no schedule.
/// </summary>
internal sealed class BackupScheduleSynchronizer(
    IServiceScopeFactory scopeFactory,
    IJobService jobs,
    IJobMonitor monitor,
    ILogger<BackupScheduleSynchronizer> logger) : IHostedService
{
    /// <summary>
    /// This must match the format produced by BackupScheduleService.RecurringJobId.
    /// </summary>
    private const string IdPrefix = "backups:schedule:";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // When the job engine is not durable, nothing is stored that would need reconciling, so
        // the synchronizer does nothing.
        if (!jobs.IsDurable)
        {
            return;
        }

        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            // GetService is used instead of GetRequiredService so that a host with no platform
            // database registered skips this work rather than failing.
            var dbContext = scope.ServiceProvider.GetService<PlatformDbContext>();
            if (dbContext is null)
            {
                return;
            }

            var service = scope.ServiceProvider.GetRequiredService<BackupScheduleService>();
            var schedules = await dbContext.Set<BackupSchedule>().ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var schedule in schedules)
            {
                try
                {
                    service.Synchronize(schedule);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Synchronize has logged it and cleared the next run; the other schedules are
                    // still synchronized.
                }
            }

            // This save stores the NextRunUtc values that Synchronize set on each schedule.
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // Anything still on the timetable that no longer has a schedule row
            // behind it is an orphan; clearing it keeps the dashboard honest.
            var known = schedules.Select(schedule => BackupScheduleService.RecurringJobId(schedule.Id)).ToHashSet(StringComparer.Ordinal);
            foreach (var recurring in monitor.GetRecurringJobs())
            {
                // Jobs without this prefix belong to other features and are never touched.
                if (recurring.Id.StartsWith(IdPrefix, StringComparison.Ordinal) && !known.Contains(recurring.Id))
                {
                    jobs.RemoveRecurringIfExists(recurring.Id);
                    logger.LogInformation("Removed the timetable of backup schedule '{JobId}', which no longer exists.", recurring.Id);
                }
            }

            logger.LogInformation("{Count} backup schedules synchronized with the job engine.", schedules.Count);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "Backup schedules could not be synchronized with the job engine.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
