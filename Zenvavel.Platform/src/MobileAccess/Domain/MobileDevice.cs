using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.MobileAccess.Domain;

/// <summary>
/// A paired mobile client. Holds the device's public key and the identity it
/// acts for.
/// </summary>
[AuditedEntity]
public sealed class MobileDevice : Entity, IAuditable
{
    public required string Name { get; set; }

    /// <summary>The user this device acts for.</summary>
    public Guid UserId { get; set; }

    /// <summary>The administrator who issued the pairing code.</summary>
    public Guid AuthorizedByUserId { get; set; }

    /// <summary>The device's public key, as the device created it.</summary>
    public required string PublicKey { get; set; }

    /// <summary>Thumbprint of the public key, used to look the device up.</summary>
    public required string PublicKeyThumbprint { get; set; }

    public bool MultiFactor { get; set; }

    // Descriptive metadata captured at pairing for the admin device list.
    public string? Platform { get; set; }
    public string? DeviceModel { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>
    /// These fields are not consulted by IsUsable and do not affect whether the key is honoured.
    /// </summary>
    public DateTimeOffset? LastSeenOnUtc { get; set; }
    public string? LastSeenIp { get; set; }

    /// <summary>
    /// IsUsable checks only this field, so a device key has no expiry and stays honoured until it
    /// is revoked.
    /// </summary>
    public DateTimeOffset? RevokedOnUtc { get; set; }
    public string? RevokedReason { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    public Guid? ModifiedById { get; set; }

    /// <summary>Whether the key is currently honoured.</summary>
    public bool IsUsable => RevokedOnUtc is null;
}
