using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// The dispatcher installed by default. The SMS pipeline exists on every site, but
/// only a site with a gateway configured can actually send. Until one is registered,
/// queuing still succeeds — a message is saved precisely so it can be delivered once
/// a gateway is configured — and dispatch fails with <see cref="SmsErrors.NoProvider"/>.
/// </summary>
internal sealed class NullSmsDispatcher(ILogger<NullSmsDispatcher> logger) : ISmsDispatcher
{
    public Task<Result> DispatchAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        logger.LogWarning(
            "SMS {MessageId} was not dispatched: no SMS gateway is configured on this site.",
            messageId);

        // Failure is returned, not thrown. Only the id is logged, and the stored message is left
        // as it is.
        return Task.FromResult(Result.Failure(SmsErrors.NoProvider));
    }

    public Task<Result> DispatchBatchAsync(IReadOnlyList<Guid> messageIds, CancellationToken cancellationToken = default)
    {
        logger.LogWarning(
            "A batch of {Count} SMS was not dispatched: no SMS gateway is configured on this site.",
            messageIds.Count);
        return Task.FromResult(Result.Failure(SmsErrors.NoProvider));
    }
}
