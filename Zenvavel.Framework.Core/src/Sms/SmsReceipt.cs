using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>What a send request left queued: one message per accepted number, and the refusals.</summary>
public sealed record SmsReceipt
{
    public IReadOnlyList<Guid> MessageIds { get; init; } = [];

    /// <summary>The accepted numbers, in their international form.</summary>
    public IReadOnlyList<string> Accepted { get; init; } = [];

    public IReadOnlyList<SmsRejectedRecipient> Rejected { get; init; } = [];

    public DateTimeOffset? ScheduledForUtc { get; init; }
}

/// <summary>The state a message sent at once reached.</summary>
public sealed record SmsSendOutcome(Guid MessageId, SmsMessageStatus Status, string? ProviderMessageId);
