using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Security.Registration;

namespace Zenvavel.Platform.Features.Identity.Domain;

/// <summary>
/// A single-use before-identity confirmation for one registration target.
/// Only a derived proof and salted secret hash are stored; delivery details stay
/// transient. Rows are keyed by <see cref="UserId"/> and <see cref="Purpose"/>;
/// confirm/ resend/supersede operations enumerate live rows because Cancel/EF
/// surrogate Ids are not the durable user/purpose/channel join key.
/// </summary>
public sealed class RegistrationConfirmation : Entity
{
	/// <summary>
	/// UserId and Purpose together identify the registration target, not the surrogate Id.
	/// </summary>
	public Guid UserId { get; set; }

	public ConfirmationPurpose Purpose { get; set; }

	public required string Channel { get; set; }

	public RegistrationConfirmationProof Proof { get; set; }

	public required string Destination { get; set; }

	/// <summary>
	/// Hash of either the numeric code or the opaque link token. For a link,
	/// <see cref="Salt"/> carries the digest-preceding HMAC pepper id.
	/// </summary>
	public required string SecretHash { get; set; }
	public required string Salt { get; set; }

	public DateTimeOffset CreatedOnUtc { get; set; }
	public DateTimeOffset ExpiresOnUtc { get; set; }
	public DateTimeOffset? ConsumedOnUtc { get; set; }

	/// <summary>
	/// Attempts counts wrong submissions, and SendCount and LastSentOnUtc record how often and when
	/// the code was resent.
	/// </summary>
	public int Attempts { get; set; }
	public int SendCount { get; set; }
	public DateTimeOffset LastSentOnUtc { get; set; }

	public string? IpAddress { get; set; }
}
