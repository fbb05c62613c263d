using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.MobileAccess.Domain;

/// <summary>
/// Single-use pairing code an administrator issues; the mobile app redeems it
/// for a device registration. Only a hash of the code is stored.
/// </summary>
[AuditedEntity]
public sealed class MobilePairingCode : Entity, IAuditable
{
    public required string Name { get; set; }

    /// <summary>Hash of the displayed code — never the code itself.</summary>
    [AuditIgnore]
    public required string CodeHash { get; set; }

    /// <summary>Shown so the administrator can tell pairing codes apart
    /// without exposing the secret.</summary>
    public required string DisplayHint { get; set; }

    /// <summary>The user the redeemed device acts for.</summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// May differ from UserId: the issuing administrator and the user the device acts for are kept
    /// separately.
    /// </summary>
    public Guid IssuedByUserId { get; set; }

    public bool MultiFactor { get; set; }

    /// <summary>
    /// IsUsable compares strictly, so a code whose expiry equals now is already unusable.
    /// </summary>
    public DateTimeOffset ExpiresOnUtc { get; set; }
    /// <summary>
    /// Any non-null ConsumedOnUtc makes IsUsable false, so single use depends on setting it when
    /// the code is redeemed.
    /// </summary>
    public DateTimeOffset? ConsumedOnUtc { get; set; }
    public Guid? ConsumedByDeviceId { get; set; }
    public string? ConsumedIp { get; set; }
    public DateTimeOffset? RevokedOnUtc { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    public Guid? ModifiedById { get; set; }

    /// <summary>True while the code is unredeemed and not lapsed or revoked.</summary>
    public bool IsUsable(DateTimeOffset now) =>
        ConsumedOnUtc is null && RevokedOnUtc is null && ExpiresOnUtc > now;
}
