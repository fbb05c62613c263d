using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Web.Security;

namespace Zenvavel.Framework.Web.Assets;

/// <summary>
/// Writes what views and tag helpers queued for one position of the page (<c>&lt;zenvavel-queued-assets
/// position="Head" /&gt;</c>): the required packages' styles in the head and their scripts at the end of
/// the body, then the queued files and inline blocks in order. The BeforeClosingBody flush also writes
/// anything still pending, so nothing queued late is lost. Each file is written once per request.
/// </summary>
[HtmlTargetElement("zenvavel-queued-assets", TagStructure = TagStructure.WithoutEndTag)]
public sealed class ClientAssetQueueTagHelper(
    IClientAssetQueue queue,
    IClientAssetRegistry registry,
    IAssetUrlResolver assetUrls,
    ClientAssetRenderState renderState,
    ICspNonceProvider nonces) : TagHelper
{
    [HtmlAttributeName("position")]
    public ClientAssetPosition Position { get; set; } = ClientAssetPosition.Head;

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        output.TagName = null;

        var last = Position == ClientAssetPosition.BeforeClosingBody;
        var snapshot = queue.Take(Position, includeUnflushed: last);
        var direction = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? ClientAssetDirection.Rtl : ClientAssetDirection.Ltr;
        var builder = new StringBuilder();

        // Package styles belong in the head, package scripts at the end; the last flush catches both.
        ClientAssetKind[] packageKinds = Position switch
        {
            ClientAssetPosition.Head or ClientAssetPosition.HeadEnd => [ClientAssetKind.Stylesheet],
            ClientAssetPosition.BeforeClosingBody => [ClientAssetKind.Stylesheet, ClientAssetKind.Javascript],
            _ => [],
        };
        foreach (var kind in packageKinds)
        {
            foreach (var asset in registry.Resolve(snapshot.Packages, kind, direction))
            {
                if (renderState.TryMark(asset.File))
                {
                    ClientAssetHtmlWriter.Append(builder, asset, assetUrls.Url(asset.File.Path));
                }
            }
        }

        foreach (var file in snapshot.Files)
        {
            if (!renderState.TryMark(new ClientAssetFile { Path = file.Path, Kind = file.Kind }))
            {
                continue;
            }

            if (file.Kind == ClientAssetKind.Stylesheet)
            {
                ClientAssetHtmlWriter.AppendStyle(builder, assetUrls.Url(file.Path), media: file.Media, preload: file.Preload);
            }
            else
            {
                ClientAssetHtmlWriter.AppendScript(builder, assetUrls.Url(file.Path), isModule: file.IsModule, defer: file.Defer, preload: file.Preload);
            }
        }

        foreach (var inline in snapshot.Inline)
        {
            if (inline.Kind == ClientAssetKind.Stylesheet)
            {
                ClientAssetHtmlWriter.AppendInlineStyle(builder, inline.Id, inline.Content);
            }
            else
            {
                ClientAssetHtmlWriter.AppendInlineScript(builder, inline.Id, inline.Content, nonces.Nonce);
            }
        }

        output.Content.SetHtmlContent(builder.ToString());
    }
}
