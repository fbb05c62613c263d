using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Platform.Features.Sms.Services;

public sealed partial class SmsHistoryPurgeJob
{
    /// <summary>
    /// Deletes the job store's finished records (succeeded or deleted) of the SMS send jobs created
    /// before <paramref name="olderThanUtc"/>, in batches, up to <see cref="JobRecordPassLimit"/>
    /// rows. Returns 0 when the job store's table is not in this database.
    /// </summary>
    public async Task<int> PurgeJobRecordsAsync(DateTimeOffset olderThanUtc, CancellationToken cancellationToken)
    {
        var schema = _jobsOptions.Value.SchemaName;
        if (string.IsNullOrWhiteSpace(schema) || !await JobTableExistsAsync(schema, cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        // The job store's State and JobParameter rows go with their job through its cascading keys.
        var sql = $"DELETE TOP ({BatchSize}) FROM {Quote(schema)}.[Job] WHERE [CreatedAt] < {{0}} "
            + "AND [StateName] IN ({1}, {2}) AND [InvocationData] LIKE {3}";

        var removed = 0;
        while (removed < JobRecordPassLimit)
        {
            var affected = await _dbContext.Database
                .ExecuteSqlRawAsync(sql, [olderThanUtc.UtcDateTime, "Succeeded", "Deleted", "%SendSms%"], cancellationToken)
                .ConfigureAwait(false);
            if (affected == 0)
            {
                break;
            }

            removed += affected;
        }

        return removed;
    }
}
