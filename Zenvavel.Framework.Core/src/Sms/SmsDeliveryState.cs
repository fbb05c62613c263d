namespace Zenvavel.Framework.Core.Sms;

/// <summary>
/// What a gateway reports about a sent message. States before <see cref="Delivered"/> are interim;
/// <see cref="Delivered"/> and every state after it close the message.
/// </summary>
public enum SmsDeliveryState
{
    /// <summary>No report yet.</summary>
    Unknown = 0,

    /// <summary>The gateway is still processing it.</summary>
    Pending,

    /// <summary>Handed to the operator.</summary>
    Submitted,

    Delivered,
    Undelivered,
    Failed,

    /// <summary>The number is on the operator's block list.</summary>
    Blocked,

    // The names the message lists use for the same states: the gateway reports a failure as the
    // operator's error, and a pending message as queued for its report.
    Relayed = Submitted,
    Enqueued = Pending,
    OperatorError = Failed,
}
