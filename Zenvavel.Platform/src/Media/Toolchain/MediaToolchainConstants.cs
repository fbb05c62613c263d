namespace Zenvavel.Platform.Features.Media.Toolchain;

/// <summary>
/// Constants for the toolchain panel.
/// </summary>
public static class MediaToolchainConstants
{
    /// <summary>The panel's route, relative to the admin area.</summary>
    public const string AdminRoute = "admin/media/toolchain";

    /// <summary>
    /// Where an administrator obtains FFmpeg, which the collector does not fetch.
    /// </summary>
    /// <remarks>
    /// There is no official distribution of static FFmpeg to download
    /// programmatically, and freezing a binary URL that no longer resolves is the
    /// per-install breakage this avoids.
    /// </remarks>
    public const string OfficialDownloadsUrl = "https://ffmpeg.org/download.html";

    /// <summary>A maintained static Linux build, when the organisation needs one pinned to a version.</summary>
    public const string LinuxStaticBuildsUrl = "https://static-builds.example/ffmpeg/";

    /// <summary>Cross-platform builds, which is the practical route on Windows.</summary>
    public const string CrossPlatformBuildsUrl = "https://github.com/example-builds/FFmpeg-Builds/releases";

    /// <summary>An up-to-date Windows build for those who want the newest one rather than a pinned release.</summary>
    public const string WindowsBuildsUrl = "https://windows-builds.example/ffmpeg/builds/";
}
