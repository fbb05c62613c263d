/*
 * Describes one backup part offered on the create screen: its display text, its defaults and an
 * availability flag.
 */
namespace Zenvavel.Platform.Features.Backups.Models;

/// <summary>
/// One selectable backup part rendered on the create-backup screen.
/// </summary>
public sealed record BackupSegmentOption
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public string Description { get; init; } = string.Empty;

    public string Icon { get; init; } = "bi-hdd";

    public bool SelectedByDefault { get; init; }

    public bool SupportsItemSelection { get; init; }

    public string Estimate { get; init; } = string.Empty;

    /// <summary>
    /// Any non-null value, even an empty string, marks the option unavailable.
    /// </summary>
    public string? UnavailableReason { get; init; }

    public bool IsAvailable => this.UnavailableReason is null;
}
