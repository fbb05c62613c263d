using Zenvavel.Framework.Core.Assets;
namespace Zenvavel.Platform.Assets;

/// <summary>Front-end assets that belong to Platform rather than Framework.</summary>
public static class ZenvavelPublicAssets
{
    /// <summary>
    /// The stylesheet is queued under this id, kept in one place so every reference uses the same
    /// key.
    /// </summary>
    private const string StyleId = "zenvavel-widgets-style";

    /// <summary>Adds the shared public widget stylesheet without requiring behaviour.</summary>
    public static void RequireCore(IClientAssetQueue assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // The icon packages are queued before the widget stylesheet, so that stylesheet can rely
        // on the icon classes.
        assets.Require("bootstrap-icons");
        assets.AddStyle("zenvavel-widget-icons", "platform:velzon/css/icons.min.css");
        assets.AddStyle(StyleId, "platform:css/zenvavel-widgets.css");
    }

    /// <summary>Adds the shared public widget behaviour as a single deferred module.</summary>
    public static void RequireBehaviour(IClientAssetQueue assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // Module scripts are deferred by default. Placing it before the end of body means it runs
        // after the widget markup exists.
        assets.AddScript("zenvavel-widgets-script", "platform:js/zenvavel-widgets.js",
            ClientAssetPosition.BeforeClosingBody, isModule: true);
    }

    /// <summary>Adds renderer-produced site tokens after the baseline stylesheet.</summary>
    public static void RequireTokens(IClientAssetQueue assets, string tokenCss)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // The token CSS goes into the head exactly as the renderer produced it. 500 is the
        // ordering value the queue places it by.
        assets.AddInlineStyle("zenvavel-site-tokens", tokenCss, ClientAssetPosition.Head, 500);
    }
}
