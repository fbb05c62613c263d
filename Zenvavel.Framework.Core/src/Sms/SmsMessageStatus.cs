namespace Zenvavel.Framework.Core.Sms;

/// <summary>
/// Where a stored message stands. Everything after <see cref="Sending"/> is final: a message in a
/// final state is never sent again.
/// </summary>
public enum SmsMessageStatus
{
    /// <summary>Waiting in the queue, or left for the next pass after a retryable failure.</summary>
    Pending = 0,
    Scheduled,
    Sending,
    Sent,
    Delivered,
    Failed,
    Undelivered,
    Canceled,
    NotSent
}
