using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>
/// One outgoing (or delivered) SMS — the durable item the sender queue drains and the
/// log the admin reads.
/// </summary>
public sealed class SmsMessage : Entity
{
    /// <summary>The receiver, in Iranian mobile form (<c>09xxxxxxxxx</c>).</summary>
    public required string Recipient { get; set; }

    /// <summary>The platform's template identifier — what the code refers to; maps to a gateway's own id on dispatch.</summary>
    public string? TemplateCode { get; set; }

    /// <summary>The gateway's template id, resolved from <see cref="TemplateCode" /> by the chosen gateway, at send time.</summary>
    public string? ProviderTemplateId { get; set; }

    /// <summary>The template parameters as JSON.</summary>
    public string? ParametersJson { get; set; }

    /// <summary>The text for non-template sends.</summary>
    public string? Text { get; set; }

    /// <summary>Queued → Sent/Failed.</summary>
    public SmsMessageStatus Status { get; set; }

    /// <summary>How the sender should order this message: <see cref="SmsPriority.Critical" /> and <see cref="SmsPriority.High" /> ahead of <see cref="SmsPriority.Normal" />. Defaults to high, so an ordinary notification is unaffected by a campaign's backlog.</summary>
    public SmsPriority Priority { get; set; } = SmsPriority.High;

    /// <summary>Which configured gateway should dispatch it (<see langword="null" /> = the default one).</summary>
    public Guid? ProviderConfigId { get; set; }

    /// <summary>Which gateway type actually sent it.</summary>
    public string? ProviderId { get; set; }

    /// <summary>The gateway's own message id — what the delivery-report webhook matches on.</summary>
    public string? ProviderMessageId { get; set; }

    /// <summary>The per-request batch id.</summary>
    public string? BatchId { get; set; }

    /// <summary>The gateway-reported cost in Toman; <see langword="null" /> when the gateway did not report one.</summary>
    public decimal? Cost { get; set; }

    /// <summary><see cref="SmsDeliveryState.Unknown" /> until a report arrives.</summary>
    public SmsDeliveryState DeliveryState { get; set; }

    /// <summary>The gateway's own reason for the final state.</summary>
    public string? DeliveryDetail { get; set; }

    /// <summary>When the sender may pick it up; <see langword="null" /> means now.</summary>
    public DateTimeOffset? ScheduledForUtc { get; set; }

    /// <summary>When the gateway accepted it.</summary>
    public DateTimeOffset? SentOnUtc { get; set; }

    /// <summary>When the gateway delivered it to the handset (<see cref="SmsMessageStatus.Delivered" />).</summary>
    public DateTimeOffset? DeliveredOnUtc { get; set; }

    /// <summary>How many dispatch attempts have been made.</summary>
    public int Attempts { get; set; }

    /// <summary>Why the last attempt failed.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>The human (admin) side of <see cref="ErrorCode" />.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>The recipient, when it is an account.</summary>
    public Guid? UserId { get; set; }

    /// <summary>Who triggered the send — distinguishes “system” from “admin” traffic.</summary>
    public Guid? SentByUserId { get; set; }

    /// <summary>The campaign it belongs to, for bulk sends.</summary>
    public Guid? CampaignId { get; set; }

    /// <summary>The aggregate it concerns — used to build admin deep links.</summary>
    public string? RelatedType { get; set; }

    /// <summary>The identifier of the related aggregate.</summary>
    public string? RelatedId { get; set; }

    /// <summary>An optional operator-supplied key; two sends with the same key inside the dedupe window collapse into one.</summary>
    public string? DedupeKey { get; set; }

    /// <summary>When the message was created.</summary>
    public DateTimeOffset CreatedOnUtc { get; set; } = DateTimeOffset.UtcNow;
}
