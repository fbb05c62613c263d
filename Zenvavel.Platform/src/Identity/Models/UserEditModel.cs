/*
 * Form model for editing a user. Editable fields are email, display name, the active flag,
 * selected role ids and selected permission names. Id, user name and the super-admin flag use init
 * setters. Read-only facts such as registration source, dates, two-factor state, external logins
 * and the current-user flag carry BindNever and ValidateNever, so posted values cannot set them
 * and validation skips them.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class UserEditModel
{
	public Guid Id { get; init; }

	public string UserName { get; init; } = string.Empty;

	public bool IsSuperAdmin { get; init; }

	/// <summary>
	/// BindNever keeps posted form fields from setting this, and ValidateNever keeps it out of
	/// model validation; each read-only fact below uses the same pair.
	/// </summary>
	[BindNever]
	[ValidateNever]
	public RegistrationSourceDescriptor RegistrationSource { get; init; }

	[BindNever]
	[ValidateNever]
	public DateTimeOffset CreatedOnUtc { get; init; }

	[BindNever]
	[ValidateNever]
	public DateTimeOffset? ProfileCompletedOnUtc { get; init; }

	[EmailAddress, StringLength(256)]
	public string? Email { get; set; }

	[StringLength(256)]
	public string? DisplayName { get; set; }

	/// <summary>
	/// Defaults to true, so a model built without setting it shows an active user.
	/// </summary>
	public bool IsActive { get; set; } = true;

	[BindNever]
	[ValidateNever]
	public bool IsTwoFactorEnabled { get; set; }

	[BindNever]
	[ValidateNever]
	public DateTimeOffset? TwoFactorEnabledOnUtc { get; set; }

	[BindNever]
	[ValidateNever]
	public bool HasPendingTwoFactorEnrollment { get; set; }

	[BindNever]
	[ValidateNever]
	public DateTimeOffset? TwoFactorEnrollmentExpiresOnUtc { get; set; }

	[BindNever]
	[ValidateNever]
	public int UnusedTwoFactorRecoveryCodes { get; set; }

	[BindNever]
	[ValidateNever]
	public DateTimeOffset? TwoFactorLockedUntilUtc { get; set; }

	[BindNever]
	[ValidateNever]
	public IReadOnlyList<string> ExternalLogins { get; init; } = Array.Empty<string>();

	/// <summary>
	/// True when this model describes the signed-in admin
	/// </summary>
	[BindNever]
	[ValidateNever]
	public bool IsCurrentUser { get; set; }

	/// <summary>
	/// Roles gives each choice with its Selected flag for display, while SelectedRoleIds holds the
	/// ids bound from the form.
	/// </summary>
	public IReadOnlyList<RoleChoice> Roles { get; set; } = Array.Empty<RoleChoice>();

	public IReadOnlyList<PermissionGroup> DirectPermissions { get; set; } = Array.Empty<PermissionGroup>();

	public List<Guid> SelectedRoleIds { get; set; } = new();

	public List<string> SelectedPermissionNames { get; set; } = new();
}
