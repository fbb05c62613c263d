using Microsoft.AspNetCore.Identity;
using Zenvavel.Framework.Core.Auditing;

namespace Zenvavel.Platform.Features.Identity.Domain;

[AuditedEntity]
public sealed class AppRole : IdentityRole<Guid>
{
	/// <summary>
	/// The key is set at construction, and the name constructor chains to it so both paths get an
	/// Id.
	/// </summary>
	public AppRole() { Id = Guid.CreateVersion7(); }

	public AppRole(string roleName) : this() { Name = roleName; }

	public string? Description { get; set; }

	/// <summary>
	/// System roles (e.g. Admin) cannot be deleted
	/// </summary>
	public bool IsSystemRole { get; set; }
}
