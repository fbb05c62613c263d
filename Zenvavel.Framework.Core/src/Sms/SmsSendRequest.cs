namespace Zenvavel.Framework.Core.Sms;

/// <summary>
/// A message to send: a template and its parameters, or free <see cref="Text"/>, to explicit
/// <see cref="Recipients"/> or to the number of <see cref="UserId"/>.
/// </summary>
public sealed record SmsSendRequest
{
    public IReadOnlyList<string> Recipients { get; init; } = [];

    /// <summary>The user the message is for; their stored number is used when no recipient is given.</summary>
    public Guid? UserId { get; init; }

    public string? TemplateCode { get; init; }

    public IReadOnlyList<SmsParameterValue> Parameters { get; init; } = [];

    /// <summary>Free text, used when there is no template.</summary>
    public string? Text { get; init; }

    public SmsPriority Priority { get; init; } = SmsPriority.Normal;

    /// <summary>When to send; <c>null</c> or a past moment sends now.</summary>
    public DateTimeOffset? SendAtUtc { get; init; }

    /// <summary>Sends even to numbers the suppression rules hold back (codes, tests).</summary>
    public bool BypassSuppression { get; init; }

    /// <summary>Sends through this gateway rather than the template's preferred one.</summary>
    public Guid? ProviderConfigId { get; init; }

    public Guid? CampaignId { get; init; }

    public string? RelatedType { get; init; }

    public string? RelatedId { get; init; }

    /// <summary>A key that makes a repeated request the same send.</summary>
    public string? DedupeKey { get; init; }

    public string? Culture { get; init; }
}
