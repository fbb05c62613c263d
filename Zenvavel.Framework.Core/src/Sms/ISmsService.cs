using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>Sends text messages: records them and queues their delivery.</summary>
public interface ISmsService
{
    /// <summary>Records one message per valid recipient and queues each for delivery.</summary>
    Task<Result<SmsReceipt>> SendAsync(SmsSendRequest request, CancellationToken cancellationToken = default);

    /// <summary>Sends a template to the number stored for a user; parameters as <see cref="SmsParameters.From"/> reads them.</summary>
    Task<Result<SmsReceipt>> SendToUserAsync(Guid userId, string templateCode, object? parameters = null,
        SmsPriority priority = SmsPriority.High, CancellationToken cancellationToken = default);

    /// <summary>Records the message for the first valid recipient and dispatches it before returning.</summary>
    Task<Result<SmsSendOutcome>> SendNowAsync(SmsSendRequest request, CancellationToken cancellationToken = default);

    /// <summary>Cancels a message that has not been picked up for sending.</summary>
    Task<Result> CancelAsync(Guid messageId, CancellationToken cancellationToken = default);
}

/// <summary>Delivers stored messages through the configured gateways.</summary>
public interface ISmsDispatcher
{
    Task<Result> DispatchAsync(Guid messageId, CancellationToken cancellationToken = default);

    /// <summary>Delivers several stored messages together, in one gateway call where the gateway allows.</summary>
    Task<Result> DispatchBatchAsync(IReadOnlyList<Guid> messageIds, CancellationToken cancellationToken = default);
}
