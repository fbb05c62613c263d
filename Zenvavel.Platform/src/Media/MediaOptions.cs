using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Media;

/// <summary>
/// Size, dimension and count limits for the media pipeline. Every value is configurable
/// via <c>Zenvavel:Media</c>.
/// </summary>
public sealed class MediaOptions
{
    public const string SectionName = "Zenvavel:Media";

    /// <summary>Largest accepted per-file upload, in bytes (default 10 MB).</summary>
    [Range(1024, 26214400)]
    public long MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024;

    /// <summary>Smaller cap for video uploads (default 2 MB).</summary>
    [Range(1024, 26214400)]
    public long MaxVideoFileSizeBytes { get; set; } = 2 * 1024 * 1024;

    /// <summary>Maximum files accepted in a single upload request.</summary>
    [Range(1, 50)]
    public int MaxBatchFiles { get; set; } = 20;

    /// <summary>Maximum items accepted by one bulk library operation.</summary>
    [Range(1, 500)]
    public int MaxOperationTargets { get; set; } = 100;

    /// <summary>Largest accepted image pixel count (default 40 megapixels).</summary>
    [Range(1_000_000, 80_000_000)]
    public long MaxImagePixels { get; set; } = 40_000_000;

    /// <summary>Quality used for generated thumbnails.</summary>
    [Range(40, 95)]
    public int ThumbnailQuality { get; set; } = 82;

    /// <summary>Upper bound on stored media records.</summary>
    [Range(100, 100_000)]
    public int MaxLibraryFiles { get; set; } = 50_000;
}
