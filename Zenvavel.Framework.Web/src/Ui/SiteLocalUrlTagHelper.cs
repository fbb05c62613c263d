using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Prefixes absolute static/navigation URLs with the current request path base. This handles
/// HTML emitted inside Razor templates.
/// </summary>
[HtmlTargetElement("a", Attributes = "href")]
[HtmlTargetElement("area", Attributes = "href")]
[HtmlTargetElement("link", Attributes = "[href^=/]")]
[HtmlTargetElement("form", Attributes = "action")]
[HtmlTargetElement("button", Attributes = "formaction")]
[HtmlTargetElement("input", Attributes = "formaction")]
[HtmlTargetElement("img", Attributes = "[src^=/]")]
[HtmlTargetElement("script", Attributes = "[src^=/]")]
[HtmlTargetElement("iframe", Attributes = "[src^=/]")]
[HtmlTargetElement("source", Attributes = "[src^=/]")]
[HtmlTargetElement("video", Attributes = "[src^=/]")]
[HtmlTargetElement("audio", Attributes = "[src^=/]")]
[HtmlTargetElement("*", Attributes = OptOutAttributeName)]
public sealed class SiteLocalUrlTagHelper : TagHelper
{
    /// <summary>
    /// Only these attribute names are rewritten, even when the opt-in attribute selects some other
    /// element; an attribute such as "poster" is left alone.
    /// </summary>
    private static readonly string[] UrlAttributes =
    {
        "href", "action", "formaction", "src"
    };

    private const string OptOutAttributeName = "zenvavel-site-local";

    /// <summary>Current view context.</summary>
    [ViewContext]
    [HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = null!;

    /// <summary>Runs after lower-ordered helpers so their output is rewritten too.</summary>
    public override int Order => 1000;

    /// <summary>
    /// When true, root-relative static/navigation URL attributes are prefixed with the
    /// current <see cref="Microsoft.AspNetCore.Http.HttpRequest.PathBase"/>.
    /// </summary>
    [HtmlAttributeName(OptOutAttributeName)]
    public bool SiteLocal { get; set; } = true;

    /// <inheritdoc />
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // At the root the path base is empty and nothing is rewritten. Setting
        // zenvavel-site-local="false" turns the rewrite off for one element.
        var pathBase = ViewContext.HttpContext.Request.PathBase.Value;
        if (!SiteLocal || string.IsNullOrEmpty(pathBase))
        {
            return;
        }

        foreach (var name in UrlAttributes)
        {
            if (output.Attributes.TryGetAttribute(name, out var attribute))
            {
                Rewrite(output, attribute, pathBase);
            }
        }
    }

    /// <summary>
    /// Only string or IHtmlContent values are rewritten; any other value type is kept as it is.
    /// </summary>
    private static void Rewrite(TagHelperOutput output, TagHelperAttribute attribute, string pathBase)
    {
        string? url;
        switch (attribute.Value)
        {
            case string text:
                url = text;
                break;
            case IHtmlContent content:
                using (var writer = new StringWriter())
                {
                    // Use the built-in HTML encoder.
                    content.WriteTo(writer, HtmlEncoder.Default);
                    // The text comes out HTML-encoded, so "&" reads as "&amp;". The checks below
                    // look only at the leading slash and the path base, which encoding does not
                    // change.
                    url = writer.ToString();
                }

                break;
            default:
                return;
        }

        // The IsUnder check stops a second pass, or a URL another helper already prefixed, from
        // getting the base twice.
        if (!IsRootRelative(url) || IsUnder(url, pathBase))
        {
            return;
        }

        // A string value gets the raw prefix. Encoded content is already HTML, so only the base is
        // encoded before being joined to it, which avoids encoding the rest a second time.
        object value = attribute.Value is string
            ? pathBase + url
            : new HtmlString(HtmlEncoder.Default.Encode(pathBase) + url);
        output.Attributes.SetAttribute(
            new TagHelperAttribute(attribute.Name, value, attribute.ValueStyle));
    }

    /// <summary>
    /// A URL starting with "//" or "/\" counts as external, since browsers resolve both to another
    /// host.
    /// </summary>
    private static bool IsRootRelative(string url)
    {
        return url.Length > 0 && url[0] == '/' &&
            !(url.Length > 1 && url[1] is '/' or '\\');
    }

    /// <summary>
    /// This uses the same segment-boundary rule as SiteLink.EnsureUnderSite: "/app" matches
    /// "/app/x" but not "/apple".
    /// </summary>
    private static bool IsUnder(string url, string pathBase)
    {
        return url.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase) &&
            (url.Length == pathBase.Length || url[pathBase.Length] is '/' or '?' or '#');
    }
}
