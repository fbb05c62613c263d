namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// RootPath is required; storage and staging throw InvalidOperationException when it is blank.
/// </summary>
public sealed class FileSystemStorageOptions
{
    public const string SectionName = "Zenvavel:Storage";

    /// <summary>Gets or sets the installation storage root.</summary>
    public string? RootPath { get; set; }

    /// <summary>
    /// Gets or sets the largest file a chunked upload may stage, in bytes. Null or non-positive
    /// values fall back to 2 GiB. Applied to newly created sessions only.
    /// </summary>
    public long? MaxStagedUploadBytes { get; set; }
}
