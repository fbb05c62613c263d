/*
 * Runs as a scheduled job that deletes old SMS message rows and then, if configured, old finished
 * job records, logging how many rows each step removed. ExecuteAsync reads the SMS settings and
 * derives both message cutoffs from a single clock reading. PurgeAsync resolves the mapped table
 * and quoted column names from the EF Core model, then builds two batched DELETE statements: one
 * for non-failed rows and one for failed rows, each with its own cutoff. DeleteAsync repeats a
 * statement until it deletes nothing or reaches the per-statement cap.
 */
using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

[JobName("messaging.sms.purge")]
[JobDisplayName("پاک‌سازی تاریخچهٔ پیامک")]
[JobQueue("low")]
[JobSingleton]
[JobRetry(Attempts = 1)]
public sealed partial class SmsHistoryPurgeJob(
    PlatformDbContext dbContext,
    ISettingsService settings,
    IJobService jobs,
    IOptions<JobsOptions> jobsOptions,
    IClock clock,
    ILogger<SmsHistoryPurgeJob> logger) : IJob
{
    private PlatformDbContext _dbContext = dbContext;
    private ISettingsService _settings = settings;
    private IJobService _jobs = jobs;
    private IOptions<JobsOptions> _jobsOptions = jobsOptions;
    private IClock _clock = clock;
    private ILogger<SmsHistoryPurgeJob> _logger = logger;

    /// <summary>Deletes in small chunks to keep lock durations short on busy tables.</summary>
    private const int BatchSize = 5000;

    /// <summary>Upper bound on deleted rows per table per pass, as a safety valve.</summary>
    private const int PassLimit = 1_000_000;

    private const int JobRecordPassLimit = 20_000;

    /// <inheritdoc />
    public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
    {
        var options = await _settings.GetAsync<SmsSettings>(default).ConfigureAwait(false);

        if (!options.PurgeEnabled)
        {
            return;
        }

        // Reading the clock once gives every cutoff the same reference instant; for example, with
        // RetentionDays = 30, non-failed messages created more than 30 days before this instant
        // are removed.
        var now = _clock.UtcNow;

        var removedMessages = await PurgeAsync(
            now.AddDays(-options.RetentionDays),
            now.AddDays(-options.RetentionDaysFor(success: false)),
            cancellationToken).ConfigureAwait(false);

        if (removedMessages > 0)
        {
            _logger.LogInformation(
                "SMS retention removed {Count} message(s) older than {Days} days.",
                removedMessages,
                options.RetentionDays);
        }

        // Job records are only considered when message purging is enabled too, because the earlier
        // return skips this step.
        if (!options.PurgeJobRecords)
        {
            return;
        }

        var removedJobs = await PurgeJobRecordsAsync(now.AddDays(-options.JobRecordRetentionDays), cancellationToken).ConfigureAwait(false);

        if (removedJobs > 0)
        {
            _logger.LogInformation(
                "SMS retention removed {Count} finished job record(s) older than {Days} days.",
                removedJobs,
                options.JobRecordRetentionDays);
        }
    }

    /// <summary>
    /// OBJECT_ID yields NULL when no object has that name, so the query returns a single row
    /// holding 1 or 0; the name is passed as a parameter rather than spliced into the SQL. A
    /// database error is reported as a missing table.
    /// </summary>
    private async Task<bool> JobTableExistsAsync(string schema, CancellationToken cancellationToken)
    {
        try
        {
            var exists = await _dbContext.Database
                .SqlQueryRaw<int>("SELECT CASE WHEN OBJECT_ID({0}) IS NULL THEN 0 ELSE 1 END AS [Value]", $"{schema}.Job")
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            return exists.Count > 0 && exists[0] == 1;
        }
        catch (DbException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes messages that are not failed and were created before <paramref name="olderThanUtc"/>,
    /// and failed ones created before <paramref name="failedOlderThanUtc"/>.
    /// </summary>
    /// <returns>Total number of deleted rows.</returns>
    public async Task<int> PurgeAsync(
        DateTimeOffset olderThanUtc,
        DateTimeOffset failedOlderThanUtc,
        CancellationToken cancellationToken)
    {
        var table = ResolveTable();

        var removed = 0;
        // The doubled braces leave literal {0} and {1} placeholders in the SQL, which
        // ExecuteSqlRawAsync binds to the threshold and the Failed status value. This statement
        // skips failed rows, and the next statement targets only failed rows, so each row falls
        // under exactly one cutoff.
        removed += await DeleteAsync(
            $"DELETE TOP ({BatchSize}) FROM {table.Identifier} WHERE {table.Created} < {{0}} AND {table.Status} <> {{1}}",
            olderThanUtc,
            cancellationToken).ConfigureAwait(false);

        removed += await DeleteAsync(
            $"DELETE TOP ({BatchSize}) FROM {table.Identifier} WHERE {table.Created} < {{0}} AND {table.Status} = {{1}}",
            failedOlderThanUtc,
            cancellationToken).ConfigureAwait(false);

        return removed;
    }

    private async Task<int> DeleteAsync(string sql, DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        var removed = 0;

        // The cap is checked before each batch, so one statement deletes at most PassLimit plus
        // fewer than BatchSize rows. For example, 12,000 matching rows delete as 5000, 5000 and
        // 2000, and a fourth call that affects 0 rows ends the loop with 12,000.
        while (removed < PassLimit)
        {
            var affected = await _dbContext.Database
                .ExecuteSqlRawAsync(sql, [threshold, (int)SmsMessageStatus.Failed], cancellationToken)
                .ConfigureAwait(false);

            if (affected == 0)
            {
                break;
            }

            removed += affected;
        }

        return removed;
    }

    /// <summary>Resolves the message table and its quoted column names from the model.</summary>
    private (string Identifier, string Created, string Status) ResolveTable()
    {
        // Throws if SmsMessage is unmapped or has no table, so an incorrect model stops the purge
        // before any SQL is sent.
        var entity = _dbContext.Model.FindEntityType(typeof(SmsMessage))
            ?? throw new InvalidOperationException("SmsMessage is not mapped by the platform context.");

        var tableName = entity.GetTableName()
            ?? throw new InvalidOperationException("SmsMessage has no table mapping.");

        var schema = entity.GetSchema();
        // Column names are resolved for this specific table, so a column renamed through mapping
        // is respected.
        var table = StoreObjectIdentifier.Table(tableName, schema);

        // Without a schema the table name stays unqualified, and the database's default schema
        // applies.
        var identifier = schema is null
            ? Quote(tableName)
            : Quote(schema) + "." + Quote(tableName);

        // If the property is missing from the model, the CLR property name is used as the column
        // name.
        var created = Quote(entity.FindProperty(nameof(SmsMessage.CreatedOnUtc))?.GetColumnName(table) ?? nameof(SmsMessage.CreatedOnUtc));
        var status = Quote(entity.FindProperty(nameof(SmsMessage.Status))?.GetColumnName(table) ?? nameof(SmsMessage.Status));

        return (identifier, created, status);
    }

    /// <summary>
    /// For example, a]b becomes [a]]b], which keeps a bracket in a name from closing the quoted
    /// identifier early.
    /// </summary>
    private static string Quote(string identifier)
    {
        // Escape any closing bracket by doubling
        return "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }
}
