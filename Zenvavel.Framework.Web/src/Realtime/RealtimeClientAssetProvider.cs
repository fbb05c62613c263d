using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>The Realtime domain's single client asset.</summary>
/// <remarks>
/// <c>wwwroot/js/zenvavel-realtime.js</c> is the page-side client of the realtime hub and depends on the
/// SignalR client asset. The file is served by the framework under <c>/_content/Framework.Web/js/&#8230;</c>;
/// this descriptor declares it so it is accounted for with the other client assets.
/// </remarks>
internal sealed class RealtimeClientAssetProvider : IClientAssetProvider
{
    public IEnumerable<ClientAssetDescriptor> GetAssets()
    {
        // The "signalr" dependency must name another registered asset so the SignalR client loads
        // before this script.
        yield return new ClientAssetDescriptor
        {
            Name = "zenvavel-realtime",
            Version = "1.0.0",
            License = "Proprietary",
            Dependencies = ["signalr"],
            Files = [new ClientAssetFile
            {
                // This path has to match where the framework serves
                // wwwroot/js/zenvavel-realtime.js, or the page requests a missing file.
                Path = "/_content/Framework.Web/js/zenvavel-realtime.js",
                Kind = ClientAssetKind.Javascript,
                Defer = true,
            }],
        };
    }
}
