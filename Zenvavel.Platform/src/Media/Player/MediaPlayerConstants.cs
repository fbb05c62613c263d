namespace Zenvavel.Platform.Features.Media.Player;

/// <summary>
/// Identifiers used by the media player feature.
/// </summary>
public static class MediaPlayerConstants
{
    /// <summary>
    /// The relative route segment for the panel tool.
    /// </summary>
    public const string AdminRoute = "admin/media/player";

    /// <summary>
    /// The lookup source identifier for language-aware video formats.
    /// </summary>
    public const string VideoLookupSource = "platform.media.video";
}
