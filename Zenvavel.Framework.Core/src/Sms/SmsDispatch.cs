namespace Zenvavel.Framework.Core.Sms;

/// <summary>A template send through one gateway, with the gateway's own template id.</summary>
public sealed record SmsTemplateDispatch
{
    public required SmsPhoneNumber Recipient { get; init; }

    public required string ProviderTemplateId { get; init; }

    public IReadOnlyList<SmsParameterValue> Parameters { get; init; } = [];
}

/// <summary>A free-text send through one gateway, to one or many numbers in one call.</summary>
public sealed record SmsTextDispatch
{
    public required IReadOnlyList<SmsPhoneNumber> Recipients { get; init; }

    public required string Text { get; init; }

    /// <summary>The sending line; the gateway's configured line when <c>null</c>.</summary>
    public string? LineNumber { get; init; }

    /// <summary>When the gateway is to send it; <c>null</c> sends now.</summary>
    public DateTimeOffset? SendAtUtc { get; init; }
}

/// <summary>What a gateway answered when it accepted a send.</summary>
public sealed record SmsDispatchResult
{
    public string? ProviderMessageId { get; init; }

    /// <summary>The gateway's reference for a bulk call.</summary>
    public string? BatchId { get; init; }

    /// <summary>One id per recipient when the gateway gives them, in recipient order.</summary>
    public IReadOnlyList<string> RecipientMessageIds { get; init; } = [];

    public decimal? Cost { get; init; }
}

/// <summary>A gateway's report on one message it sent.</summary>
public sealed record SmsDeliveryReport(
    string ProviderMessageId,
    SmsDeliveryState State,
    DateTimeOffset? DeliveredAtUtc,
    string? Detail);
