using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Assets;

/// <summary>
/// Only elements that carry an asset attribute are matched, and the rewritten address goes into
/// href for link and a and into src for every other element.
/// </summary>
[HtmlTargetElement("script", Attributes = AssetAttribute)]
[HtmlTargetElement("link", Attributes = AssetAttribute)]
[HtmlTargetElement("img", Attributes = AssetAttribute)]
[HtmlTargetElement("source", Attributes = AssetAttribute)]
[HtmlTargetElement("audio", Attributes = AssetAttribute)]
[HtmlTargetElement("video", Attributes = AssetAttribute)]
[HtmlTargetElement("a", Attributes = AssetAttribute)]
public sealed class AssetTagHelper(IAssetUrlResolver resolver) : TagHelper
{
    private const string AssetAttribute = "asset";

    private readonly IAssetUrlResolver _resolver = resolver;

    /// <summary>
    /// A logical asset path: an application path (<c>~/css/site.css</c>), a
    /// public module asset (<c>platform:js/zenvavel-admin.js</c>), or a theme
    /// asset (<c>theme:js/controls.js</c>).
    /// </summary>
    [HtmlAttributeName(AssetAttribute)]
    public required string Asset { get; set; }

    /// <summary>
    /// Adds the static-web-assets build fingerprint. Assets are fingerprinted
    /// by default; set to <c>false</c> to render the address without it.
    /// </summary>
    [HtmlAttributeName("asset-fingerprint")]
    public bool Fingerprint { get; set; } = true;

    /// <summary>
    /// Running this early lets later tag helpers on the same element see the resolved address and
    /// not the logical path.
    /// </summary>
    public override int Order => -1000;

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(output);

        var url = this.Fingerprint
            ? _resolver.Url(Asset)
            : _resolver.RawUrl(Asset);
        // The tag name is compared case-insensitively, so LINK and Link also get href.
        var attribute = string.Equals(output.TagName, "link", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(output.TagName, "a", StringComparison.OrdinalIgnoreCase)
            ? "href"
            : "src";

        // SetAttribute replaces any href or src the markup already had.
        output.Attributes.SetAttribute(attribute, url);
    }
}
