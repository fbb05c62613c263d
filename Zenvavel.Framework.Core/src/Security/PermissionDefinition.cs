namespace Zenvavel.Framework.Core.Security;

/// <summary>A permission a feature declares.</summary>
/// <param name="Name">The system name, e.g. <c>admin.pages.manage</c>; compared ignoring case.</param>
/// <param name="DisplayName">The name shown to administrators.</param>
/// <param name="Category">The group it is listed under.</param>
/// <param name="DefaultRoles">Roles granted it when it is first catalogued.</param>
/// <param name="ImpliedPermissions">Permissions that holding this one also grants.</param>
public sealed record PermissionDefinition(
    string Name,
    string DisplayName,
    string Category,
    IReadOnlyList<string>? DefaultRoles = null,
    IReadOnlyList<string>? ImpliedPermissions = null);
