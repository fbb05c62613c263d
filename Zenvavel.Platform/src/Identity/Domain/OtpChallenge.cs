using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Identity.Domain;

/// <summary>
/// A one-time verification challenge. Only the salted code hash is stored — the plaintext
/// code exists just in the delivery message, which the Notice module delivers and
/// redacts. Challenges are rows, not cache entries: their families require durable,
/// encrypted-transport identities and persistent creation limits.
/// </summary>
public sealed class OtpChallenge : Entity
{
	/// <summary>The recipient exactly as compared by <see cref="Purpose"/>: the email address for
	/// email purposes (<see cref="Framework.Core.Messaging.Outbound.NoticePurposes.RegistrationEmailOtp"/>,
	/// <see cref="Framework.Core.Messaging.Outbound.NoticePurposes.EmailChallenge"/>) and the
	/// account/Google steps, or the dialed 11-digit national number for the
	/// <see cref="Framework.Core.Security.Registration.ConfirmationPurpose.LineWake"/> purpose. The name
	/// is historical; both fit the 256 column.</summary>
	public required string Recipient { get; set; }

	/// <summary>Purpose: which flow's code this challenge verifies (<see cref="Framework.Core.Messaging.Outbound.NoticePurposes"/>)</summary>
	public required string Purpose { get; set; }

	/// <summary>
	/// The code is checked by hashing the submitted value with Salt and comparing against CodeHash;
	/// both are needed together.
	/// </summary>
	public required string CodeHash { get; set; }
	public required string Salt { get; set; }

	public DateTimeOffset CreatedOnUtc { get; set; }
	/// <summary>
	/// A challenge can verify only before ExpiresOnUtc and while ConsumedOnUtc is null.
	/// </summary>
	public DateTimeOffset ExpiresOnUtc { get; set; }

	public DateTimeOffset? ConsumedOnUtc { get; set; }

	/// <summary>Wrong submissions so far; exhausted at MaxAttempts regardless of value correctness</summary>
	public int Attempts { get; set; }

	/// <summary>The NotificationJob delivering this code; null until Send records it</summary>
	public Guid? MessageId { get; set; }

	/// <summary>Client-supplied idempotency key — a retry re-sends the SAME code instead of issuing a new one</summary>
	public string? IdempotencyKey { get; set; }

	/// <summary>Requesting IP; null where no HttpContext exists (backfill-dispatched)</summary>
	public string? IpAddress { get; set; }
}
