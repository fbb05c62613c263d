/*
 * Edits a role: Name and Description are validated, Permissions lists grouped choices, and
 * SelectedPermissionNames collects the chosen permission names.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class RoleEditModel
{
    public Guid Id { get; init; }

    public bool IsSystemRole { get; init; }

    /// <summary>
    /// Name needs 2 to 256 characters, so a one-letter name fails.
    /// </summary>
    [Required]
    [StringLength(256, MinimumLength = 2)]
    public string Name { get; set; } = string.Empty;

    [StringLength(512)]
    public string? Description { get; set; }

    public IReadOnlyList<PermissionGroup> Permissions { get; set; } = Array.Empty<PermissionGroup>();

    public List<string> SelectedPermissionNames { get; set; } = new();
}
