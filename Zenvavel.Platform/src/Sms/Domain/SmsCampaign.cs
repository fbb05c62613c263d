using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>
/// One bulk sending run. Creating one only records intent — nothing is sent until it
/// is started; <see cref="SmsCampaignStatus.Queued" /> then hands it to the sender,
/// which fans it out into one <see cref="SmsMessage" /> per recipient that has
/// something to send.
/// </summary>
[AuditedEntity]
public sealed class SmsCampaign : Entity, IAuditable, ISiteScoped
{
    /// <summary>The admin's label for the run.</summary>
    public required string Name { get; set; }

    /// <summary>The send method every recipient goes through.</summary>
    public SmsCampaignMode Mode { get; set; }

    /// <summary>Where the run is in its lifecycle.</summary>
    public SmsCampaignStatus Status { get; set; }

    /// <summary>The template identifier — the send method's when one was chosen.</summary>
    public string? TemplateCode { get; set; }

    /// <summary>The template parameters as JSON.</summary>
    public string? ParametersJson { get; set; }

    /// <summary>The static text for text-mode runs.</summary>
    public string? Text { get; set; }

    /// <summary>An explicit gateway; <see langword="null" /> defers to the default one.</summary>
    public Guid? ProviderConfigId { get; set; }

    /// <summary>The delivery priority every recipient is sent with — normally below instant messages, so a big run never holds a password reset back.</summary>
    public SmsPriority Priority { get; set; } = SmsPriority.Normal;

    /// <summary>When the run should be picked up; <see langword="null" /> means now.</summary>
    public DateTimeOffset? ScheduledForUtc { get; set; }

    /// <summary>When the run started.</summary>
    public DateTimeOffset? StartedOnUtc { get; set; }

    /// <summary>When the run finished.</summary>
    public DateTimeOffset? CompletedOnUtc { get; set; }

    /// <summary>How many messages the run created.</summary>
    public int TotalRecipients { get; set; }

    /// <summary>How many candidates were dropped before sending (invalid, duplicate, excluded or opted out).</summary>
    public int RejectedCount { get; set; }

    /// <summary>A JSON breakdown of the rejections, by reason.</summary>
    public string? RejectedSummary { get; set; }

    /// <summary>A human summary of what the audience was — "users: customer (84)" — kept for the record.</summary>
    public string? AudienceSummary { get; set; }

    /// <summary>Why the run failed wholesale, when it did.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>The user who started it.</summary>
    public Guid? StartedByUserId { get; set; }

    /// <inheritdoc />
    public DateTimeOffset CreatedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? CreatedById { get; set; }

    /// <inheritdoc />
    public DateTimeOffset? ModifiedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? ModifiedById { get; set; }
}
