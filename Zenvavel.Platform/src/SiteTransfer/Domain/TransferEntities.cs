using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.SiteTransfer.Domain;

/// <summary>
/// A single-use authorization to move one backup archive between sites. Only a digest of the code
/// is kept. A consumed/expired/revoked grant is not usable.
/// </summary>
[AuditedEntity]
public sealed class TransferGrant : Entity, IAuditable
{
    /// <summary>Comma-separated transfer segments the code unlocks (e.g. "backup").</summary>
    public string AllowedSegments { get; set; } = string.Empty;

    public required string Name { get; set; }

    /// <summary>Hex SHA-256 of the plaintext code. Excluded from auditing.</summary>
    [AuditIgnore]
    public required string CodeHash { get; set; }

    /// <summary>Display prefix shown in listings (e.g. "a1b2c3d4…").</summary>
    public required string DisplayHint { get; set; }

    public long MaxBytes { get; set; }

    public DateTimeOffset ExpiresOnUtc { get; set; }

    /// <summary>
    /// Set once the single use is taken; any non-null value makes IsUsable false.
    /// </summary>
    public DateTimeOffset? ConsumedOnUtc { get; set; }

    public string? ConsumedIp { get; set; }

    /// <summary>"host:port" of the peer allowed to use this code.</summary>
    public string? PeerHost { get; set; }

    public DateTimeOffset? RevokedOnUtc { get; set; }

    public Guid? SessionId { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    /// <summary>
    /// Usable only while never consumed and never revoked, and strictly before expiry: a grant
    /// whose ExpiresOnUtc equals now is already unusable.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) => ConsumedOnUtc is null && RevokedOnUtc is null && ExpiresOnUtc > now;

    /// <summary>
    /// Empty or whitespace-only input yields an empty list; blank entries are dropped and names
    /// trimmed, so " backup, ,db" gives ["backup", "db"].
    /// </summary>
    public IReadOnlyList<string> Segments() =>
        string.IsNullOrWhiteSpace(AllowedSegments)
            ? []
            : AllowedSegments.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToArray();
}

/// <summary>One push/pull attempt, with progress and a final SHA-256 for integrity.</summary>
[AuditedEntity]
public sealed class TransferSession : Entity, IAuditable
{
    public string Segments { get; set; } = string.Empty;

    public TransferDirection Direction { get; set; }

    public TransferStatus Status { get; set; }

    public Guid? GrantId { get; set; }

    /// <summary>Protector-wrapped session key. Excluded from auditing.</summary>
    [AuditIgnore]
    public string? ProtectedSessionKey { get; set; }

    public string? RemoteUrl { get; set; }

    public string? RemoteHost { get; set; }

    public string? FileName { get; set; }

    public long TotalBytes { get; set; }

    /// <summary>
    /// Compared against TotalBytes to get the displayed percentage.
    /// </summary>
    public long ReceivedBytes { get; set; }

    public string? Sha256 { get; set; }

    public string? ErrorMessage { get; set; }

    public Guid? BackupRecordId { get; set; }

    public string? StartedBy { get; set; }

    public DateTimeOffset StartedOnUtc { get; set; }

    public DateTimeOffset? CompletedOnUtc { get; set; }

    /// <summary>Last byte/status activity.</summary>
    public DateTimeOffset? LastActivityUtc { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    /// <summary>
    /// Completed, Failed and Canceled are end states; any other status still counts as in progress.
    /// </summary>
    public bool IsTerminal => Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Canceled;
}
