using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Developer.Domain;

/// <summary>
/// A non-human credential that lets the automated-deployment pipeline upload and manage packages.
///
/// Compromise is recovered from by <see cref="RevokedOnUtc"/>, never by deletion.
/// </summary>
[AuditedEntity]
public sealed class DeveloperToken : Entity, IAuditable
{
    /// <summary>Operator-chosen label, so the list says what a token is for rather than a GUID.</summary>
    public required string Name { get; set; }

    /// <summary>
    /// SHA-256 of the secret. The plaintext is returned to the browser once at issuance and is
    /// never kept server-side; only this hash is stored, so a database read does not yield a
    /// usable credential.
    /// </summary>
    [AuditIgnore]
    public required string TokenHash { get; set; }

    /// <summary>Masked form of the secret for display, e.g. <c>pshd_Ab3x…Qr7K</c>, so two tokens are distinguishable.</summary>
    public required string DisplayHint { get; set; }

    /// <summary>When set, the token stops authenticating after this instant; <c>null</c> means it does not expire.</summary>
    public DateTimeOffset? ExpiresOnUtc { get; set; }

    /// <summary>When set, the token is rejected regardless of expiry. Recovery from compromise.</summary>
    public DateTimeOffset? RevokedOnUtc { get; set; }

    /// <summary>When the token last authenticated; <c>null</c> if it never has.</summary>
    public DateTimeOffset? LastUsedOnUtc { get; set; }

    /// <summary>The IP the token last authenticated from, for spotting a credential used somewhere unexpected.</summary>
    public string? LastUsedIp { get; set; }

    /// <summary>How many times it has authenticated.</summary>
    public int UseCount { get; set; }

    /// <summary>When the token was created.</summary>
    public DateTimeOffset CreatedOnUtc { get; set; }

    /// <summary>The user who issued the token, for the audit trail.</summary>
    public Guid? CreatedById { get; set; }

    /// <summary>When the row was last changed.</summary>
    public DateTimeOffset? ModifiedOnUtc { get; set; }

    /// <summary>The last user to change the row.</summary>
    public Guid? ModifiedById { get; set; }

    /// <summary>Whether the token authenticates right now.</summary>
    public bool IsUsable(DateTimeOffset now) =>
        RevokedOnUtc is null && (ExpiresOnUtc is not { } expiry || expiry > now);
}
