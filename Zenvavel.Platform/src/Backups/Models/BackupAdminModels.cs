using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Models;

public sealed record BackupDestinationListItem
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string ProviderId { get; init; }
    public required string ProviderTitle { get; init; }
    public string? ProviderIcon { get; init; } = "bi-cloud";
    public bool IsEnabled { get; init; }
    public bool IsInstalled { get; init; }

    public bool DeleteLocalAfterUpload { get; init; }
    public DateTimeOffset? LastTestUtc { get; init; }
    /// <summary>
    /// Stays null until a test has run; LastTestError is meaningful only when this is false.
    /// </summary>
    public bool? LastTestSucceeded { get; init; }
    public string? LastTestError { get; init; }
}

public sealed record BackupDestinationListViewModel
{
    public IReadOnlyList<BackupDestinationListItem> Destinations { get; init; } =
        Array.Empty<BackupDestinationListItem>();

    public IReadOnlyList<BackupStorageDescriptor> Providers { get; init; } =
        Array.Empty<BackupStorageDescriptor>();
}

public sealed record BackupDestinationEditViewModel
{
    public Guid? Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool IsEnabled { get; init; } = true;
    public bool DeleteLocalAfterUpload { get; init; }

    public required BackupStorageDescriptor Provider { get; init; }

    public IReadOnlyDictionary<string, string> Values { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds only the names of stored secrets, never their values, so the form can show that one
    /// exists.
    /// </summary>
    public IReadOnlyList<string> SecretsPresent { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A missing Id marks a destination not yet saved, so the same view serves create and edit.
    /// </summary>
    public bool IsNew => Id is null;

    /// <summary>
    /// Returns null for a key with no entry, so callers can tell an unset setting from an empty
    /// one.
    /// </summary>
    public string? Value(string key)
        => Values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Secret names match without regard to case, the same way the default Values dictionary looks
    /// up keys.
    /// </summary>
    public bool HasSecret(string key)
        => SecretsPresent.Contains(key, StringComparer.OrdinalIgnoreCase);
}

public sealed record BackupDestinationBrowseViewModel
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public IReadOnlyList<StoredBackupFile> Files { get; init; } = Array.Empty<StoredBackupFile>();
}

/// <summary>One section of a backup that the restore wizard can bring back.</summary>
public sealed record RestoreSegmentOption
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string? Icon { get; init; } = "bi-hdd";

    /// <summary>How many items the section will put back.</summary>
    public long ItemCount { get; init; }

    /// <summary>How many bytes the bundle carries for this section.</summary>
    public long ByteSize { get; init; }

    public string Summary { get; init; } = string.Empty;

    /// <summary>Set when the section cannot be restored right now;
    /// <see cref="CanRestore"/> is false then.</summary>
    public string? BlockedReason { get; init; }

    /// <summary>
    /// Only a null reason allows a restore; an empty string still blocks it, since the check is
    /// against null alone.
    /// </summary>
    public bool CanRestore => BlockedReason is null;

    /// <summary>True when the section needs a process restart to take effect.</summary>
    public bool RequiresRestart { get; init; }

    /// <summary>True when the section can replace its current content wholesale
    /// with the bundle's content.</summary>
    public bool SupportsReplaceMode { get; init; }
}
