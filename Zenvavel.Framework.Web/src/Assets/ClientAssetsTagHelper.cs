/*
 * Renders the files of named client asset packages into Razor output without emitting a wrapper
 * element. ClientAssetRenderState remembers each kind and path already written. While one state
 * instance is shared, a file requested by several tags is emitted only once. Process parses the
 * names, kind and direction, asks the registry for the ordered files of each kind, and passes each
 * file not yet written, together with its resolved URL, to ClientAssetHtmlWriter.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Assets;

public sealed class ClientAssetRenderState
{
    private readonly HashSet<string> _rendered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The key joins the kind and the path, for example "Stylesheet:/lib/site.css", and is compared
    /// ignoring case. Add returns false for a pair that has already been rendered.
    /// </summary>
    internal bool TryMark(ClientAssetFile file) => _rendered.Add($"{file.Kind}:{file.Path}");
}

[HtmlTargetElement("zenvavel-assets", TagStructure = TagStructure.WithoutEndTag)]
public sealed class ClientAssetsTagHelper : TagHelper
{
    private readonly IClientAssetRegistry _registry;
    private readonly IAssetUrlResolver _assetUrls;
    private readonly ClientAssetRenderState _renderState;

    public ClientAssetsTagHelper(
        IClientAssetRegistry registry,
        IAssetUrlResolver assetUrls,
        ClientAssetRenderState renderState)
    {
        _registry = registry;
        _assetUrls = assetUrls;
        _renderState = renderState;
        Kind = "all";
        Direction = "auto";
    }

    [HtmlAttributeName("names")]
    public required string Names { get; set; }

    [HtmlAttributeName("kind")]
    public string Kind { get; set; }

    [HtmlAttributeName("direction")]
    public string Direction { get; set; }

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Clearing TagName drops the zenvavel-assets element itself and leaves only the generated
        // content.
        output.TagName = null;

        // Commas, spaces and semicolons all separate names, so "core, grid;icons" gives three
        // names.
        var names = Names.Split(
            [',', ' ', ';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (names.Length == 0)
        {
            return;
        }

        // For "all", the outer loop below writes every stylesheet before any script.
        var kinds = Kind.Trim().ToLowerInvariant() switch
        {
            "styles" or "style" => new[] { ClientAssetKind.Stylesheet },
            "scripts" or "script" => new[] { ClientAssetKind.Javascript },
            "all" => new[] { ClientAssetKind.Stylesheet, ClientAssetKind.Javascript },
            _ => throw new InvalidOperationException($"Unsupported zenvavel-assets kind '{Kind}'.")
        };
        var direction = Direction.Trim().ToLowerInvariant() switch
        {
            "ltr" => ClientAssetDirection.Ltr,
            "rtl" => ClientAssetDirection.Rtl,
            "auto" => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
                ? ClientAssetDirection.Rtl
                : ClientAssetDirection.Ltr,
            _ => throw new InvalidOperationException(
                $"Unsupported zenvavel-assets direction '{Direction}'.")
        };

        var builder = new StringBuilder();
        foreach (var kind in kinds)
        {
            foreach (var asset in _registry.Resolve(names, kind, direction))
            {
                // The file is marked before it is written, so a later tag sharing the same state
                // skips it.
                if (_renderState.TryMark(asset.File))
                {
                    ClientAssetHtmlWriter.Append(builder, asset, _assetUrls.Url(asset.File.Path));
                }
            }
        }

        output.Content.SetHtmlContent(builder.ToString());
    }
}
