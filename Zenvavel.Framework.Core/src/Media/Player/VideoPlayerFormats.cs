namespace Zenvavel.Framework.Core.Media.Player;

/// <summary>The stream formats the shared player plays, as it names them.</summary>
public static class VideoPlayerFormats
{
    public const string Hls = "hls";
    public const string Dash = "dash";
    public const string Mp4 = "mp4";
    public const string WebM = "webm";
    public const string Ogg = "ogg";

    /// <summary>
    /// The format a URL's file extension names, ignoring its query and fragment: ".m3u8" is HLS,
    /// ".mpd" DASH, ".webm" WebM, ".ogv"/".ogg" Ogg; anything else, or no URL, plays as MP4.
    /// </summary>
    public static string FromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return Mp4;
        }

        var path = url.Trim();
        var end = path.IndexOfAny(['?', '#']);
        if (end >= 0)
        {
            path = path[..end];
        }

        var slash = path.LastIndexOf('/');
        var dot = path.LastIndexOf('.');
        var extension = dot > slash ? path[(dot + 1)..].ToLowerInvariant() : string.Empty;
        return extension switch
        {
            "m3u8" => Hls,
            "mpd" => Dash,
            "webm" => WebM,
            "ogv" or "ogg" => Ogg,
            _ => Mp4
        };
    }
}
