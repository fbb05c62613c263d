/*
 * Summarizes one role for listing, including its permission count.
 */
namespace Zenvavel.Platform.Features.Identity.Models;

public sealed record RoleListItem(
    Guid Id,
    string Name,
    string? Description,
    bool IsSystemRole,
    int PermissionCount);
