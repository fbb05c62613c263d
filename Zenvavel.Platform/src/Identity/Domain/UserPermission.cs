/*
 * Join row linking one user id directly to one permission, with its navigation.
 */
namespace Zenvavel.Platform.Features.Identity.Domain;

public sealed class UserPermission
{
	public Guid UserId { get; set; }

	public Guid PermissionId { get; set; }

	public Permission Permission { get; set; } = null!;
}
