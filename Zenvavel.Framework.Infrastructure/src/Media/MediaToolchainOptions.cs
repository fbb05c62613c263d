namespace Zenvavel.Framework.Infrastructure.Media;

/// <summary>
/// Options for locating the ffmpeg/ffprobe binaries the media module drives.
///
/// Bound from the section <c>Zenvavel:Media:Toolchain</c>. The path options are optional.
/// </summary>
public sealed class MediaToolchainOptions
{
    /// <summary>Configuration section name the options are bound from.</summary>
    public const string SectionName = "Zenvavel:Media:Toolchain";

    /// <summary>
    /// Optional explicit path to the <c>ffmpeg</c> binary.
    /// </summary>
    public string? FfmpegPath { get; set; }

    /// <summary>
    /// Optional explicit path to the <c>ffprobe</c> binary.
    /// </summary>
    public string? FfprobePath { get; set; }

    /// <summary>
    /// How long a successful probe of the toolchain is remembered, in minutes.
    /// </summary>
    public int CacheMinutes { get; set; } = 60;

    /// <summary>
    /// Directories the toolchain binaries may be resolved from.
    /// </summary>
    public IList<string> AllowedRoots { get; } = [];

    /// <summary>
    /// Disables the media toolchain.
    /// </summary>
    public bool Disabled { get; set; }

    /// <summary>
    /// How long ffprobe is allowed to inspect a file, in seconds. Defaults to 10s.
    /// </summary>
    public int ProbeTimeoutSeconds { get; set; } = 10;
}
