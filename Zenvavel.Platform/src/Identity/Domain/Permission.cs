using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Identity.Domain;

public sealed class Permission : Entity
{
	/// <summary>Unique code, e.g. "brand.manage"</summary>
	public required string SystemName { get; set; }

	/// <summary>
	/// SystemName is the stable key; DisplayName is shown in the admin UI.
	/// </summary>
	public required string DisplayName { get; set; }

	/// <summary>Grouping key used by the admin UI, e.g. "Brands"</summary>
	public required string Category { get; set; }

	/// <summary>
	/// Both join collections start empty so adding a link needs no null check.
	/// </summary>
	public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();

	public ICollection<UserPermission> UserPermissions { get; set; } = new List<UserPermission>();
}
