using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Media.Player;

/// <summary>Builds the shared video player's configuration from the site's player settings and one request.</summary>
public interface IVideoPlayerConfigFactory
{
    Task<VideoPlayerConfig> CreateAsync(VideoPlayerRequest request, CancellationToken cancellationToken = default);

    /// <summary>The configuration as the JSON the player script reads.</summary>
    string Serialize(VideoPlayerConfig config);
}
