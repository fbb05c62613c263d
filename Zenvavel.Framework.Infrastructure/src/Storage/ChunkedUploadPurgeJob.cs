/*
 * Background job that asks the upload store to purge expired upload sessions. Its attributes give
 * it a single attempt, run it as a singleton and place it on the "low" queue.
 */
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Infrastructure.Storage;

[JobName("storage.uploads.purge")]
[JobDisplayName("پاک‌سازی آپلودهای ناتمام")]
[JobQueue("low")]
[JobRetry(Attempts = 1)]
[JobSingleton]
public sealed class ChunkedUploadPurgeJob(IChunkedUploadStore uploads, ILogger<ChunkedUploadPurgeJob> logger) : IJob
{
	public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
	{
		var expired = await uploads.PurgeExpiredAsync(cancellationToken).ConfigureAwait(false);
		// Only a nonzero count is logged, so runs that find nothing leave no log entry.
		if (expired > 0)
		{
			logger.LogInformation("Purged {Count} expired upload session(s).", expired);
		}
	}
}
