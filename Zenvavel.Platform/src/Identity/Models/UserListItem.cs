using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Platform.Features.Identity.Models;

/// <summary>
/// One row of the admin users list; Roles holds names only, and ProfileComplete lets the list flag
/// users whose registration profile is still pending.
/// </summary>
public sealed record UserListItem(
	Guid Id,
	string UserName,
	string? Email,
	string? DisplayName,
	bool IsActive,
	bool IsSuperAdmin,
	IReadOnlyList<string> Roles,
	RegistrationSourceDescriptor RegistrationSource,
	bool ProfileComplete);

/// <summary>
/// One value of the users-list "Registration Source" filter —
/// the registration channel plus how many users it has
/// </summary>
public sealed record RegistrationSourceFilter(
	RegistrationSourceDescriptor Source,
	int Count,
	bool IsSelected);
