namespace Zenvavel.Framework.Core.Backups;

/// <summary>How a backup source presents itself on the backup screens.</summary>
public sealed record BackupSourceDescriptor
{
    /// <summary>Stable id, recorded in archives and history rows.</summary>
    public required string Id { get; init; }

    public required string Title { get; init; }

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    /// <summary>Ticked on the create form.</summary>
    public bool IncludedByDefault { get; init; }

    /// <summary>Part of a full backup.</summary>
    public bool IncludedInFull { get; init; }

    /// <summary>Holds data that must be encrypted in the archive.</summary>
    public bool Sensitive { get; init; }

    /// <summary>The site must restart after this source is restored.</summary>
    public bool RestoreRequiresRestart { get; init; }

    /// <summary>Offers items (e.g. tables) to pick from.</summary>
    public bool SupportsItemSelection { get; init; }
}
