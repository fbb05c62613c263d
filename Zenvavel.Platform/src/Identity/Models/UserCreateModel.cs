/*
 * Form model for creating a user: a validated user name, email, optional display name and
 * password, plus the roles to show and the role ids the form posts back.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class UserCreateModel
{
	[Required, StringLength(256, MinimumLength = 3)]
	public string UserName { get; set; } = string.Empty;

	[Required, EmailAddress, StringLength(256)]
	public string Email { get; set; } = string.Empty;

	[StringLength(256)]
	public string? DisplayName { get; set; }

	[Required, StringLength(128, MinimumLength = 8), DataType(DataType.Password)]
	public string Password { get; set; } = string.Empty;

	/// <summary>
	/// Display list only; the chosen roles arrive in SelectedRoleIds.
	/// </summary>
	public IReadOnlyList<RoleChoice> Roles { get; set; } = Array.Empty<RoleChoice>();

	public List<Guid> SelectedRoleIds { get; set; } = new();
}
