/*
 * Join row linking one role id to one permission, with its navigation.
 */
namespace Zenvavel.Platform.Features.Identity.Domain;

public sealed class RolePermission
{
	public Guid RoleId { get; set; }

	public Guid PermissionId { get; set; }

	public Permission Permission { get; set; } = null!;
}
