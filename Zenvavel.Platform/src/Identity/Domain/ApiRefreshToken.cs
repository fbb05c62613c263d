namespace Zenvavel.Platform.Features.Identity.Domain;

/// <summary>
/// A rotating refresh token for the bearer-token API. Only the token hash is stored;
/// a family id chains rotations so replay of a parent token or logout revokes the chain.
/// </summary>
public sealed class ApiRefreshToken
{
	public Guid Id { get; private set; } = Guid.CreateVersion7();

	public Guid UserId { get; set; }

	public required string TokenHash { get; set; }

	public Guid FamilyId { get; set; }

	public DateTime IssuedAtUtc { get; set; }

	public DateTime ExpiresAtUtc { get; set; }

	public DateTime AbsoluteExpiresAtUtc { get; set; }

	public DateTime? ConsumedAtUtc { get; set; }

	public DateTime? RevokedAtUtc { get; set; }

	public string? RevokedReason { get; set; }

	public required string SecurityStampFingerprint { get; set; }

	public bool MultiFactor { get; set; }

	public Guid? DeviceId { get; set; }

	public string? CreatedIp { get; set; }

	public string? CreatedUserAgent { get; set; }

	/// <summary>
	/// Ignores AbsoluteExpiresAtUtc, so only the sliding expiry is checked here. A token consumed
	/// by rotation or revoked is never live again, even before it expires.
	/// </summary>
	public bool IsLive(DateTime utcNow) =>
		ConsumedAtUtc == null && RevokedAtUtc == null && ExpiresAtUtc > utcNow;
}
