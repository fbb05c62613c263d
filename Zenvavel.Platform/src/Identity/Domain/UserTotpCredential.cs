/*
 * Per-user TOTP state: an active secret and a pending one, both held as cipher text, with pending
 * creation and expiry times, the last used time step, failed attempts and a lock-until time;
 * recovery codes are separate rows that keep only a fingerprint.
 */
namespace Zenvavel.Platform.Features.Identity.Domain;

internal sealed class UserTotpCredential
{
	public Guid UserId { get; set; }
	public string? SecretCipher { get; set; }
	public DateTimeOffset? EnabledOnUtc { get; set; }
	public long LastUsedTimeStep { get; set; }
	public string? PendingSecretCipher { get; set; }
	public DateTimeOffset? PendingCreatedOnUtc { get; set; }
	public DateTimeOffset? PendingExpiresOnUtc { get; set; }
	public DateTimeOffset? LastVerifiedOnUtc { get; set; }
	public int FailedAttemptCount { get; set; }
	public DateTimeOffset? LockedUntilUtc { get; set; }
	/// <summary>
	/// Starts as an empty array, so it is never null on a new object.
	/// </summary>
	public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}

internal sealed class UserTotpRecoveryCode
{
	/// <summary>
	/// Assigns a version 7 Guid, so ids sort roughly by creation time.
	/// </summary>
	public UserTotpRecoveryCode() { Id = Guid.CreateVersion7(); }
	public Guid Id { get; set; }
	public Guid UserId { get; set; }
	public string CodeFingerprint { get; set; } = string.Empty;
	public DateTimeOffset CreatedOnUtc { get; set; }
	public DateTimeOffset? UsedOnUtc { get; set; }
}
