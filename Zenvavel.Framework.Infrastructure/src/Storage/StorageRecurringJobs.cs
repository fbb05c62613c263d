/*
 * Registers the purge job on the "low" queue with the CronExpressions.Hourly(35) schedule and with
 * RunMissedOccurrence turned off.
 */
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Scheduling;

namespace Zenvavel.Framework.Infrastructure.Storage;

internal sealed class StorageRecurringJobs : IRecurringJobProvider
{
	public IEnumerable<RecurringJobDefinition> GetRecurringJobs()
		=> [new("storage.uploads.purge", typeof(ChunkedUploadPurgeJob), CronExpressions.Hourly(35))
		{
			DisplayName = "پاک‌سازی آپلودهای ناتمام",
			Queue = "low",
			RunMissedOccurrence = false
		}];
}
