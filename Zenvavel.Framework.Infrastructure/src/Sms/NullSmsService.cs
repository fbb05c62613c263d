#nullable enable
namespace Zenvavel.Framework.Infrastructure.Sms;

using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

/// <summary>
/// Placeholder <see cref="ISmsService"/> that drops every message, so enqueueing SMS is safe when the
/// module is not configured. <see cref="SendAsync"/> logs at Information; every call returns
/// <see cref="SmsErrors.Disabled"/> rather than throwing - "this module is off" is not an error condition.
/// </summary>
internal sealed class NullSmsService(ILogger<NullSmsService> logger) : ISmsService
{
    public Task<Result<SmsReceipt>> SendAsync(SmsSendRequest request, CancellationToken cancellationToken = default)
    {
        // Checked before logging, which reads Recipients.Count, so a null request throws instead
        // of returning Disabled.
        ArgumentNullException.ThrowIfNull(request);

        // Only this method logs; the other members return Disabled silently and ignore their
        // arguments.
        logger.LogInformation(
            "SMS '{TemplateCode}' to {RecipientCount} recipient(s) was dropped: SMS is not configured.",
            request.TemplateCode ?? "(free text)",
            request.Recipients.Count);

        // A failed Result, not an exception, so callers treat a switched-off module like any other
        // send outcome.
        return Task.FromResult(Result<SmsReceipt>.Failure(SmsErrors.Disabled));
    }

    public Task<Result<SmsReceipt>> SendToUserAsync(Guid userId, string templateCode, object? parameters = null,
        SmsPriority priority = SmsPriority.Normal, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Result<SmsReceipt>.Failure(SmsErrors.Disabled));
    }

    public Task<Result<SmsSendOutcome>> SendNowAsync(SmsSendRequest request, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Result<SmsSendOutcome>.Failure(SmsErrors.Disabled));
    }

    public Task<Result> CancelAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Result.Failure(SmsErrors.Disabled));
    }
}
