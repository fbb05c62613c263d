using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>
/// A phone number the platform will never send to. The check is applied centrally by
/// the SMS service, so a template, a campaign and a one-off send are all covered.
/// </summary>
[AuditedEntity]
public sealed class SmsBlockedNumber : Entity, IAuditable
{
    /// <summary>The blocked number, normalised to its Iranian mobile form where possible.</summary>
    public required string Recipient { get; set; }

    /// <summary>Why the number is blocked.</summary>
    public SmsBlockReason Reason { get; set; }

    /// <summary>A free-text note from the admin.</summary>
    public string? Note { get; set; }

    /// <summary>Where the block came from — <c>admin</c> or <c>delivery</c> (auto-blocked).</summary>
    public string Source { get; set; } = "admin";

    /// <inheritdoc />
    public DateTimeOffset CreatedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? CreatedById { get; set; }

    /// <inheritdoc />
    public DateTimeOffset? ModifiedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? ModifiedById { get; set; }
}
