using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// Sends one queued message through the dispatcher. A failure that may pass later (the gateway
/// could not be reached) fails the run, so the job is retried; any other failure is final and the
/// dispatcher has already recorded it on the message.
/// </summary>
[JobName("messaging.sms.send")]
[JobDisplayName("ارسال پیامک")]
public sealed class SendSmsJob(ISmsDispatcher dispatcher) : IJob<SendSmsJobArgs>
{
    public async Task ExecuteAsync(SendSmsJobArgs args, IJobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);
        var result = await dispatcher.DispatchAsync(args.MessageId, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure && SmsErrors.IsRetryable(result.Error.Code))
        {
            throw new InvalidOperationException($"SMS {args.MessageId} was not sent: {result.Error.Message}");
        }
    }
}
