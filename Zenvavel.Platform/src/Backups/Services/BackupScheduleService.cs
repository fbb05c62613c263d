/*
 * Keeps backup schedule rows and their recurring jobs in step, and turns a schedule into backup
 * work. SaveAsync checks the form, copies it onto a new or existing row and saves. It then calls
 * Synchronize, which registers or removes the recurring job keyed by RecurringJobId and records
 * NextRunUtc, and saves again. SetEnabledAsync and DeleteAsync change the row and the job
 * together. ToRequest, ApplyRetentionAsync and NotifyFailureAsync serve a run: they build its
 * request, prune older completed backups and report failures. All of them share the one database
 * context, so tracked changes take effect only when SaveChangesAsync runs.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Scheduling;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Domain;
using Zenvavel.Platform.Features.Backups.Models;

namespace Zenvavel.Platform.Features.Backups.Services;

public sealed class BackupScheduleService(
    PlatformDbContext dbContext,
    LocalBackupStore store,
    ISettingsSecretProtector secretProtector,
    ISiteMetadataProvider siteMetadata,
    INotificationService notifications,
    IEmailSender emailSender,
    IJobService jobs,
    IJobMonitor jobMonitor,
    ILogger<BackupScheduleService> logger)
{
    /// <summary>
    /// The "D" format gives the hyphenated Guid. Synchronize and DeleteAsync find the job by this
    /// exact text, and the start-up synchronizer treats "backups:schedule:" jobs with no matching
    /// row as orphans, so changing the format would strand existing jobs.
    /// </summary>
    public static string RecurringJobId(Guid scheduleId) => $"backups:schedule:{scheduleId:D}";

    /// <summary>
    /// Descending on the flag puts enabled schedules first, and then the soonest NextRunUtc comes
    /// first; rows are not tracked, so editing them saves nothing.
    /// </summary>
    public async Task<IReadOnlyList<BackupSchedule>> ListAsync(CancellationToken cancellationToken)
        => await dbContext.Set<BackupSchedule>()
            .AsNoTracking()
            .OrderByDescending(schedule => schedule.IsEnabled)
            .ThenBy(schedule => schedule.NextRunUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Tracked, so SaveAsync and SetEnabledAsync can change the returned row and persist it with a
    /// later SaveChangesAsync.
    /// </summary>
    public async Task<BackupSchedule?> FindAsync(Guid id, CancellationToken cancellationToken)
        => await dbContext.Set<BackupSchedule>()
            .FirstOrDefaultAsync(schedule => schedule.Id == id, cancellationToken)
            .ConfigureAwait(false);

    public async Task<Result<Guid>> SaveAsync(BackupScheduleForm form, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(form);

        // Checked before any row is loaded or created, so a rejected form leaves the database
        // untouched.
        if (form.Segments.Length == 0)
        {
            return Result.Failure<Guid>(new Error("backup.no_segments", "حداقل یک بخش برای پشتیبان‌گیری انتخاب کنید."));
        }

        if (!form.ToRecurrence().IsValid(out var error))
        {
            return Result.Failure<Guid>(new Error("backup.bad_schedule", error!));
        }

        // A form with an Id edits that row; a form without one falls through to creating a new row
        // below.
        var schedule = form.Id is { } existingId
            ? await FindAsync(existingId, cancellationToken).ConfigureAwait(false)
                ?? null!
            : null!;

        // An Id whose row has gone is a failure rather than a silent insert of a fresh schedule.
        if (form.Id.HasValue && schedule is null)
        {
            return Result.Failure<Guid>(new Error("backup.schedule_missing", "زمان‌بندی پیدا نشد."));
        }

        schedule ??= dbContext.Set<BackupSchedule>().Add(new BackupSchedule { Name = form.Name }).Entity;

        schedule.Name = form.Name.Trim();
        schedule.IsEnabled = form.IsEnabled;
        schedule.Kind = form.Kind;
        // Duplicates are dropped ignoring case, keeping the first spelling:
        // "database,Database,files" is stored as "database,files".
        schedule.Segments = string.Join(',', form.Segments.Distinct(StringComparer.OrdinalIgnoreCase));
        schedule.Format = form.Format;
        // An empty table list is stored as null rather than an empty string.
        schedule.Tables = form.Tables.Length == 0 ? null : string.Join(',', form.Tables);
        schedule.ExcludeLogTables = form.ExcludeLogTables;
        // Only text that parses as a CompressionLevel, ignoring case, is kept, normalised to the
        // enum name: "optimal" becomes "Optimal", and unrecognised text becomes null. ToRequest
        // parses it back the same way.
        schedule.Compression = Enum.TryParse<CompressionLevel>(form.Compression, true, out var compression)
            ? compression.ToString()
            : null;
        schedule.RecurrenceKind = form.RecurrenceKind;
        schedule.IntervalMinutes = form.IntervalMinutes;
        schedule.TimeOfDayMinutes = form.TimeOfDayMinutes();
        schedule.Days = form.ToDays();
        schedule.DayOfMonth = form.DayOfMonth;
        // Clamped to 0–500, so 900 is stored as 500 and -3 as 0; ApplyRetentionAsync treats 0 as
        // keep everything.
        schedule.RetentionCount = Math.Clamp(form.RetentionCount, 0, 500);
        schedule.NotifyOnFailure = form.NotifyOnFailure;
        // Blank is stored as null, so NotifyFailureAsync falls back to the site's admin address.
        schedule.NotifyEmail = string.IsNullOrWhiteSpace(form.NotifyEmail) ? null : form.NotifyEmail.Trim();

        // An empty passphrase means “keep the one already stored”; only an
        // explicit request removes the protection.
        if (form.ClearPassphrase)
        {
            schedule.ProtectedPassphrase = null;
        }
        else if (!string.IsNullOrWhiteSpace(form.Passphrase))
        {
            // Stored only in protected form; ToRequest unprotects it when a run needs it.
            schedule.ProtectedPassphrase = secretProtector.Protect(form.Passphrase);
        }

        // The first save commits the row before the job is registered; the second save stores the
        // NextRunUtc that Synchronize sets. If Synchronize throws, the row is already saved and
        // the exception reaches the caller.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        Synchronize(schedule);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Result.Success(schedule.Id);
    }

    public async Task<Result> SetEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken)
    {
        var schedule = await FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (schedule is null)
        {
            return Result.Failure(new Error("backup.schedule_missing", "زمان‌بندی پیدا نشد."));
        }

        schedule.IsEnabled = enabled;
        // Synchronize updates NextRunUtc on the tracked row, which the following save writes.
        Synchronize(schedule);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        var schedule = await FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (schedule is null)
        {
            return Result.Failure(new Error("backup.schedule_missing", "زمان‌بندی پیدا نشد."));
        }

        // The job is removed before the row; if the save then fails, the row stays without a
        // timetable.
        jobs.RemoveRecurringIfExists(RecurringJobId(schedule.Id));
        dbContext.Set<BackupSchedule>().Remove(schedule);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Makes the recurring job agree with the schedule: enabled schedules are
    /// (re-)registered against their cron expression, disabled ones are taken
    /// off the timetable. Also records the next computed timetable run so the
    /// page can show it.
    /// </summary>
    public void Synchronize(BackupSchedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        var id = RecurringJobId(schedule.Id);
        // A disabled schedule loses its job and shows no next run.
        if (!schedule.IsEnabled)
        {
            jobs.RemoveRecurringIfExists(id);
            schedule.NextRunUtc = null;
            return;
        }

        var recurrence = schedule.Recurrence;
        var cron = CronExpressions.FromRecurrence(recurrence);
        // No cron expression means the recurrence can't be expressed; any earlier job is removed
        // so an old timetable does not keep firing.
        if (cron is null)
        {
            jobs.RemoveRecurringIfExists(id);
            schedule.NextRunUtc = null;
            logger.LogWarning("Backup schedule '{Name}' has an unusable timetable and was not registered.", schedule.Name);
            return;
        }

        try
        {
            jobs.AddOrUpdateRecurring<BackupScheduleJob, BackupScheduleJobArgs>(
                id,
                new BackupScheduleJobArgs(schedule.Id),
                cron,
                new RecurringJobSettings { RunMissedOccurrence = true });

            // The next run is read back from the job engine by exact id. If the engine has no
            // entry or no time for it, the recurrence is asked for its next occurrence after now.
            schedule.NextRunUtc = jobMonitor.GetRecurringJobs()
                .FirstOrDefault(job => string.Equals(job.Id, id, StringComparison.Ordinal))
                ?.NextExecutionUtc;
            schedule.NextRunUtc ??= recurrence.NextOccurrence(DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "Backup schedule '{Name}' could not be registered.", schedule.Name);
            schedule.NextRunUtc = null;
            throw;
        }
    }

    /// <summary>Turns the pure-data schedule into an executable request.</summary>
    public BackupRequest ToRequest(BackupSchedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        var selections = new List<BackupSegmentSelection>();
        // Each segment id becomes one selection; only "database" gets options, and the others go
        // out with an empty dictionary.
        foreach (var segment in schedule.SegmentIds)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.Equals(segment, "database", StringComparison.OrdinalIgnoreCase))
            {
                options["format"] = schedule.Format.ToString();
                if (schedule.TableNames.Count > 0)
                {
                    options["tables"] = string.Join(',', schedule.TableNames);
                }

                // excludeLogs is never sent for the Sqlite format, even when the schedule asks for
                // it.
                if (schedule.ExcludeLogTables && schedule.Format != DatabaseBackupFormat.Sqlite)
                {
                    options["excludeLogs"] = "true";
                }
            }

            selections.Add(new BackupSegmentSelection { SourceId = segment, Options = options });
        }

        return new BackupRequest
        {
            Kind = schedule.Kind,
            Segments = selections,
            Note = "زمان‌بندی: " + schedule.Name,
            Compression = Enum.TryParse<CompressionLevel>(schedule.Compression, true, out var compression)
                ? compression
                : null,

            // Scheduled backups land on the server's own disk.
            Destinations = [BackupDestinationKind.Local],
            Passphrase = string.IsNullOrWhiteSpace(schedule.ProtectedPassphrase)
                ? null
                : secretProtector.Unprotect(schedule.ProtectedPassphrase),
        };
    }

    /// <summary>
    /// Deletes the oldest of this schedule's successful backups beyond its
    /// retention count. Returns how many were removed.
    /// </summary>
    public async Task<int> ApplyRetentionAsync(BackupSchedule schedule, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        var keep = schedule.RetentionCount;
        // Zero or less means unlimited retention, so nothing is queried or deleted.
        if (keep <= 0)
        {
            return 0;
        }

        // Newest first, skipping the ones to keep: with a retention of 3 and 5 completed backups,
        // the 2 oldest are returned. Records of other schedules and runs that did not complete are
        // never counted or touched.
        var mine = await dbContext.Set<BackupRecord>()
            .Where(record => record.ScheduleId == schedule.Id && record.Status == BackupRunStatus.Completed)
            .OrderByDescending(record => record.StartedOnUtc)
            .Skip(keep)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (mine.Count == 0)
        {
            return 0;
        }

        foreach (var record in mine)
        {
            // Files are deleted first, and then every row is removed in one save.
            store.Delete(record.FileName);
        }

        dbContext.Set<BackupRecord>().RemoveRange(mine);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return mine.Count;
    }

    /// <summary>Reports a failed run through the notification templates and, failing that, a plain e-mail.</summary>
    public async Task NotifyFailureAsync(BackupSchedule schedule, string error, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        // Schedules with notification off return before any address lookup.
        if (!schedule.NotifyOnFailure)
        {
            return;
        }

        var address = schedule.NotifyEmail;
        // A blank schedule address falls back to the site metadata's admin e-mail.
        if (string.IsNullOrWhiteSpace(address))
        {
            var metadata = await siteMetadata.GetAsync(cancellationToken).ConfigureAwait(false);
            address = metadata.AdminEmail;
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            logger.LogWarning("Backup schedule '{Name}' failed and no address is configured to report it to.", schedule.Name);
            return;
        }

        // The keys are the template's data names; the count uses invariant culture so that digits
        // don't follow the server's locale.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ScheduleName"] = schedule.Name,
            ["Error"] = error,
            ["FailureCount"] = schedule.ConsecutiveFailures.ToString(CultureInfo.InvariantCulture),
        };

        var result = await notifications
            .SendEmailAsync("backup.failed", address, data, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // The plain e-mail is sent only when the templated send reports failure.
        if (result.IsSuccess)
        {
            return;
        }

        // The name and error are HTML-encoded because they go into an HTML body.
        await emailSender.SendAsync(
            new EmailMessage(
                [address],
                "پشتیبان‌گیری «" + schedule.Name + "» ناموفق بود",
                $"<p>زمان‌بندی «{WebUtility.HtmlEncode(schedule.Name)}» {schedule.ConsecutiveFailures} بار پیاپی ناموفق بوده است.</p>"
                + $"<p>{WebUtility.HtmlEncode(error)}</p>"),
            cancellationToken).ConfigureAwait(false);
    }
}
