namespace Zenvavel.Framework.Core.Storage;

/// <summary>How a file storage provider presents itself and the settings it asks for.</summary>
public sealed record StorageProviderDescriptor
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    /// <summary>Downloads can go straight to the provider (a signed URL) rather than through the site.</summary>
    public bool SupportsDirectDownload { get; init; }

    public IReadOnlyList<StorageField> Fields { get; init; } = [];
}

public enum StorageFieldType
{
    Text,
    Number,
    Password,
    Choice,
    Bool,
}

/// <summary>One setting a storage provider asks for.</summary>
public sealed record StorageField
{
    public required string Key { get; init; }

    public required string Label { get; init; }

    public StorageFieldType Type { get; init; } = StorageFieldType.Text;

    public bool Required { get; init; }

    public string? Placeholder { get; init; }

    public string? Help { get; init; }

    public string? DefaultValue { get; init; }

    /// <summary>Value → label, for <see cref="StorageFieldType.Choice"/>.</summary>
    public IReadOnlyDictionary<string, string>? Choices { get; init; }

    /// <summary>Secret values are stored encrypted and never shown again.</summary>
    public bool Secret => Type == StorageFieldType.Password;
}
