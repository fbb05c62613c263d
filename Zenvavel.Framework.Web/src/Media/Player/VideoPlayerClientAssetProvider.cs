using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Media.Player;

/// <summary>
/// The in-product video player's client assets: its stylesheet, the HLS transport, and the
/// player script, all served from this module's <c>wwwroot</c>.
///
/// Both scripts are deferred, so they run in dependency order before DOMContentLoaded.
/// </summary>
internal sealed class VideoPlayerClientAssetProvider : IClientAssetProvider
{
    /// <summary>
    /// The stylesheet and both scripts resolve under this path, so it must match where the module's
    /// wwwroot is served.
    /// </summary>
    private const string Base = "/_content/Framework.Web/media/player/";

    /// <inheritdoc />
    public IEnumerable<ClientAssetDescriptor> GetAssets() =>
    [
        new ClientAssetDescriptor
        {
            Name = "zenvavel-player",
            Version = "1.0.0",
            License = "Proprietary AND Apache-2.0",
            Dependencies = [],
            Files =
            [
                new ClientAssetFile { Path = Base + "zenvavel-player.css", Kind = ClientAssetKind.Stylesheet },
                new ClientAssetFile { Path = Base + "hls.min.js", Kind = ClientAssetKind.Javascript, Defer = true },
                new ClientAssetFile { Path = Base + "zenvavel-player.js", Kind = ClientAssetKind.Javascript, Defer = true }
            ]
        }
    ];
}
