/*
 * Builds HTML for client assets by appending to a StringBuilder the caller supplies: stylesheet
 * links, script tags, optional preload hints, and inline style or script blocks. Attribute values
 * such as URLs, ids, media, nonce and package names are HTML-encoded. Inline bodies are appended
 * unencoded, after a guard rejects their closing-tag sequence. Append sends a resolved package
 * file to the style or script writer according to its kind.
 */
using System.Text;
using System.Text.Encodings.Web;
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Assets;

internal static class ClientAssetHtmlWriter
{
    public static void AppendStyle(StringBuilder builder, string href, string? packageName = null, string? media = null, bool preload = false)
    {
        var encodedHref = HtmlEncoder.Default.Encode(href);

        // The preload hint is a separate link element written before the stylesheet link, and it
        // uses the same encoded href.
        if (preload)
        {
            builder.Append("<link rel=\"preload\" as=\"style\" href=\"").Append(encodedHref).Append("\" />");
        }

        builder.Append("<link rel=\"stylesheet\" href=\"").Append(encodedHref).Append('"');
        AppendPackageMarker(builder, packageName);

        // Whitespace-only media counts as absent, so no empty media attribute is written.
        if (!string.IsNullOrWhiteSpace(media))
        {
            builder.Append(" media=\"").Append(HtmlEncoder.Default.Encode(media)).Append('"');
        }

        builder.Append(" />");
    }

    // Deferred by default.
    public static void AppendScript(StringBuilder builder, string src, string? packageName = null, bool isModule = false, bool defer = true, bool preload = false)
    {
        var encodedSrc = HtmlEncoder.Default.Encode(src);

        if (preload)
        {
            builder.Append("<link rel=\"preload\" as=\"script\" href=\"").Append(encodedSrc).Append("\" />");
        }

        builder.Append("<script src=\"").Append(encodedSrc).Append('"');
        AppendPackageMarker(builder, packageName);

        // The module flag and the defer flag are independent, so both can appear on the same tag.
        if (isModule)
        {
            builder.Append(" type=\"module\"");
        }

        if (defer)
        {
            builder.Append(" defer");
        }

        builder.Append("></script>");
    }

    // Inline content is embedded verbatim, so a literal closing-tag terminator
    // in it would close the enclosing element early. Fail loudly rather than
    // escape, which would mangle code/CSS that legitimately relies on these
    // sequences. Matching is case-insensitive because the HTML parser treats
    // '</STYLE' and '</Script' as termination too.
    public static void AppendInlineStyle(StringBuilder builder, string id, string css)
    {
        GuardInlineContent(css, "</style", id, "style");

        builder.Append("<style data-zenvavel-inline=\"").Append(HtmlEncoder.Default.Encode(id)).Append("\">").Append(css).Append("</style>");
    }

    public static void AppendInlineScript(StringBuilder builder, string id, string javascript, string? nonce)
    {
        GuardInlineContent(javascript, "</script", id, "script");

        builder.Append("<script data-zenvavel-inline=\"").Append(HtmlEncoder.Default.Encode(id)).Append('"');

        // The nonce attribute is left out for null or empty values; a nonce lets the inline script
        // satisfy a Content-Security-Policy that requires one.
        if (!string.IsNullOrEmpty(nonce))
        {
            builder.Append(" nonce=\"").Append(HtmlEncoder.Default.Encode(nonce)).Append('"');
        }

        builder.Append('>').Append(javascript).Append("</script>");
    }

    /// <summary>
    /// Every kind other than Stylesheet is written as a script. Preload is never set on this route.
    /// </summary>
    public static void Append(StringBuilder builder, ResolvedClientAsset asset, string url)
    {
        // Media is used only on the stylesheet route; for every other kind, the module and defer
        // flags come from the file entry.
        if (asset.File.Kind == ClientAssetKind.Stylesheet)
        {
            AppendStyle(builder, url, asset.PackageName, asset.File.Media);
            return;
        }

        AppendScript(builder, url, asset.PackageName, asset.File.IsModule, asset.File.Defer);
    }

    private static void AppendPackageMarker(StringBuilder builder, string? packageName)
    {
        // A missing or blank package name leaves the tag without the data-zenvavel-asset marker.
        if (string.IsNullOrWhiteSpace(packageName))
        {
            return;
        }

        builder.Append(" data-zenvavel-asset=\"").Append(HtmlEncoder.Default.Encode(packageName)).Append('"');
    }

    private static void GuardInlineContent(string content, string terminator, string id, string element)
    {
        // Example: script content holding '</Script>' fails here, while content written as
        // '<\/script>' passes because the backslash breaks the sequence.
        if (content.Contains(terminator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Inline {element} asset '{id}' contains a literal '{terminator}' sequence, which would " +
                $"terminate the <{element}> element. Escape it before queueing the asset.");
        }
    }
}
