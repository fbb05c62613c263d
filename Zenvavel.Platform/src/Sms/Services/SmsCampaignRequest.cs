using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// What an operator submits to create an SMS campaign: its content, schedule and recipients.
/// </summary>
public sealed record SmsCampaignRequest
{
    public required string Name { get; init; }

    public SmsCampaignMode Mode { get; init; }

    /// <summary>The code of the template the campaign is sent with.</summary>
    public string? TemplateCode { get; init; }

    /// <summary>
    /// Defaults to empty so a campaign without template values needs no list.
    /// </summary>
    public IReadOnlyList<SmsParameterValue> Parameters { get; init; } = [];

    /// <summary>The campaign's text.</summary>
    public string? Text { get; init; }

    /// <summary>The configuration whose pattern the text was written for.</summary>
    public Guid? ProviderConfigId { get; init; }

    /// <summary>
    /// Requests that don't set a priority get Normal.
    /// </summary>
    public SmsPriority Priority { get; init; } = SmsPriority.Normal;

    public DateTimeOffset? SendAtUtc { get; init; }

    /// <summary>
    /// Numbers a person typed in by hand.
    /// </summary>
    public IReadOnlyList<string> ManualNumbers { get; init; } = [];

    /// <summary>
    /// Users are referenced by id here.
    /// </summary>
    public IReadOnlyList<Guid> UserIds { get; init; } = [];

    /// <summary>
    /// Segments are referenced by key.
    /// </summary>
    public IReadOnlyList<string> SegmentKeys { get; init; } = [];

    /// <summary>
    /// Recipients from an imported file, each with its own values for the campaign's
    /// <c>{0}</c>, <c>{1}</c>, … placeholders.
    /// </summary>
    public IReadOnlyList<SmsFileRecipient> FileRows { get; init; } = [];
}
