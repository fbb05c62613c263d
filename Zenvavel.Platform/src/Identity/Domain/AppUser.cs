using Microsoft.AspNetCore.Identity;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Identity.Domain;

[AuditedEntity]
public sealed class AppUser : IdentityUser<Guid>, IAuditable
{
	/// <summary>
	/// Assigning a version-7 Guid here gives the user its key at construction, before it is saved.
	/// </summary>
	public AppUser() { Id = Guid.CreateVersion7(); }

	/// <summary>Null until the user's profile is completed at registration</summary>
	public string? DisplayName { get; set; }
	public string? FirstName { get; set; }
	public string? LastName { get; set; }

	/// <summary>
	/// A 10-digit Iranian national code — the carrier of one-account-per-person.
	/// Recorded at registration from Shahkar; nullable (no backfill) and not verifiable
	/// against the National Identity Database in v1. Numbers are unique (filtered index);
	/// email is not.
	/// </summary>
	public string? NationalCode { get; set; }

	/// <summary>Client-supplied idempotency key — retries resolve to the same account, not a duplicate</summary>
	public string? RegistrationIdempotencyKey { get; set; }

	/// <summary>When the required profile fields were first supplied; null = profile pending</summary>
	public DateTimeOffset? ProfileCompletedOnUtc { get; set; }

	/// <summary>One optional avatar; does not gate profile completion</summary>
	public Guid? AvatarMediaId { get; set; }

	public bool IsActive { get; set; } = true;
	/// <summary>
	/// Defaults to "local" for accounts created without an external provider.
	/// </summary>
	public string RegistrationSource { get; set; } = "local";

	/// <summary>
	/// Stamped from the verify step on which email-derived confirmation proofs rest.
	/// Google completion applies session-only VerifiedEmail/EmailConfirmed onto the
	/// transient identity and deliberately does NOT persist: persisting would
	/// cross-lock an email address owned by another account and bind email
	/// confirmation to the stable Google subject for the life of the Google key.
	/// Verification of a completed Google user is instead derived per authentication
	/// from the live signed cookie claim.
	/// </summary>
	public DateTimeOffset? RegistrationConfirmedOnUtc { get; set; }

	/// <summary>
	/// Whether the account counts as made by an administrator: accounts an administrator, the installer
	/// or an external sign-in creates are stamped <see cref="RegistrationConfirmedOnUtc"/> when made, and a
	/// held registration gets the same stamp once it is confirmed. Read-only, so it is not a column.
	/// </summary>
	public bool IsAdminCreated => RegistrationConfirmedOnUtc is not null;

	/// <summary>
	/// Audit fields for IAuditable; the Guid? ids stay null where no acting user is known.
	/// </summary>
	public DateTimeOffset CreatedOnUtc { get; set; }
	public Guid? CreatedById { get; set; }
	public DateTimeOffset? ModifiedOnUtc { get; set; }
	public Guid? ModifiedById { get; set; }
}
