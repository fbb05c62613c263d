/*
 * Turns the widget's SoundCloud settings into a player embed address, or null when the media link
 * fails validation.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SoundCloud;

public sealed partial class SoundCloudSettings
{
    public string? BuildEmbedUrl()
    {
        // The link is trimmed before parsing, so surrounding spaces are accepted. A null, relative
        // or non-https link, or one on a host not ending in soundcloud.com, gives null, meaning
        // there is nothing to embed.
        if (!Uri.TryCreate(MediaUrl?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.Host.EndsWith("soundcloud.com", StringComparison.OrdinalIgnoreCase))
            return null;
        // The media link is percent-escaped so its own query cannot mix with the player's. Each
        // Hide flag is inverted into its show_ parameter, so HideCover true gives
        // show_artwork=false.
        return "https://w.soundcloud.com/player/?url=" + Uri.EscapeDataString(uri.ToString())
            + "&visual=" + (PlayerStyle == "minimal" ? "true" : "false")
            + "&hide_related=" + (HideRelated ? "true" : "false")
            + "&show_comments=" + (ShowComments ? "true" : "false")
            + "&show_artwork=" + (HideCover ? "false" : "true")
            + "&show_user=" + (HideUser ? "false" : "true")
            + "&show_teaser=" + (HideTrack ? "false" : "true");
    }
}
