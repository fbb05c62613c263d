using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// Sends a batch of queued messages through the dispatcher together. As with
/// <see cref="SendSmsJob"/>, only a failure that may pass later fails the run for a retry.
/// </summary>
[JobName("messaging.sms.send-batch")]
[JobDisplayName("ارسال گروهی پیامک")]
public sealed class SendSmsBatchJob(ISmsDispatcher dispatcher) : IJob<SendSmsBatchJobArgs>
{
    public async Task ExecuteAsync(SendSmsBatchJobArgs args, IJobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (args.MessageIds.Count == 0)
        {
            return;
        }

        var result = await dispatcher.DispatchBatchAsync(args.MessageIds, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure && SmsErrors.IsRetryable(result.Error.Code))
        {
            throw new InvalidOperationException($"A batch of {args.MessageIds.Count} SMS was not sent: {result.Error.Message}");
        }
    }
}
