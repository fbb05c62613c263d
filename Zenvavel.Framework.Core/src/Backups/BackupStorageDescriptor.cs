namespace Zenvavel.Framework.Core.Backups;

/// <summary>How a backup storage provider presents itself and the fields it asks for.</summary>
public sealed record BackupStorageDescriptor
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    public IReadOnlyList<BackupStorageField> Fields { get; init; } = [];
}

/// <summary>One setting a backup storage provider asks for.</summary>
public sealed record BackupStorageField
{
    public required string Key { get; init; }

    public required string Label { get; init; }

    public BackupStorageFieldType Type { get; init; } = BackupStorageFieldType.Text;

    public bool Required { get; init; }

    public string? Placeholder { get; init; }

    public string? Help { get; init; }

    public string? DefaultValue { get; init; }

    /// <summary>Secret values are stored encrypted and never shown again.</summary>
    public bool Secret => Type == BackupStorageFieldType.Secret;
}
