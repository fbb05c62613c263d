/*
 * Groups permission check items under a single category label.
 */
namespace Zenvavel.Platform.Features.Identity.Models;

public sealed record PermissionGroup(
    string Category,
    IReadOnlyList<PermissionCheckItem> Items);
