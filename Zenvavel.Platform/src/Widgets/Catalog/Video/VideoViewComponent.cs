/*
 * Renders a media player block from its settings. A URL is built first; without one, an empty
 * model is rendered and no player configuration is produced. Otherwise a player request is
 * assembled from the format, trimmed title, poster, aspect ratio and playback overrides. The
 * config factory turns that request into a configuration, which is serialized into the model's
 * JSON. The factory call and the poster lookup both receive the request-abort token.
 */
using Zenvavel.Framework.Core.Media.Player;
using Zenvavel.Framework.Core.Widgets;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Video;

/// <summary>
/// An embedded media player. The block's settings are turned into a configuration the site's
/// configured player understands, built by the player factory.
/// </summary>
[ViewComponent(Name = "video")]
[Widget("video", DisplayName = "ویدیو", Category = "media", Icon = "ri-play-circle-line",
    SettingsType = typeof(VideoSettings))]
public sealed class VideoViewComponent : ViewComponent
{
    private readonly IVideoPlayerConfigFactory _playerConfig;
    private readonly IWidgetMediaProvider? _media;

    public VideoViewComponent(IVideoPlayerConfigFactory playerConfig, IEnumerable<IWidgetMediaProvider> mediaProviders)
    {
        _playerConfig = playerConfig;
        // A null collection or an empty one leaves _media null, and posters are then never
        // resolved.
        _media = mediaProviders?.FirstOrDefault();
    }

    public async Task<IViewComponentResult> InvokeAsync(VideoSettings settings)
    {
        // A missing settings object is replaced with defaults rather than throwing.
        settings ??= new VideoSettings();

        var url = settings.BuildUrl();
        if (url is null)
        {
            return View(new VideoWidgetModel());
        }

        // Each override is either true or null, never false, so an unchecked box sends nothing for
        // that option. A blank title is sent as null.
        var request = new VideoPlayerRequest
        {
            Url = url,
            Format = settings.BuildFormat(url),
            Title = string.IsNullOrWhiteSpace(settings.Title) ? null : settings.Title.Trim(),
            Poster = await ResolvePosterAsync(settings),
            AspectRatio = settings.Ratio(),
            Overrides = new VideoPlayerOverrides
            {
                Autoplay = settings.Autoplay ? true : null,
                Muted = settings.Muted ? true : null,
                Loop = settings.Loop ? true : null
            }
        };

        var config = await _playerConfig.CreateAsync(request, HttpContext.RequestAborted);
        return View(new VideoWidgetModel { ConfigJson = _playerConfig.Serialize(config) });
    }

    /// <summary>The poster is an id in the site's media library, resolved to a URL here.</summary>
    private async Task<string?> ResolvePosterAsync(VideoSettings settings)
    {
        // Null is returned when no poster is set, the id is Guid.Empty, or no media provider
        // exists. A lookup that finds nothing also yields null.
        if (settings.Poster is not { } id || id == Guid.Empty || _media is null)
        {
            return null;
        }

        return (await _media.FindAsync(id, HttpContext.RequestAborted))?.Url;
    }
}
