using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Zenvavel.Framework.Web.Seo;

/// <summary>
/// <para>
/// Renders the per-page SEO editor as a tag helper, usable from Razor views, layouts and any
/// rendering context where tag helpers run. The host's model exposes the block as a
/// <see cref="SeoEditorModel"/> property:
/// </para>
/// <code>
/// &lt;seo-editor for="Model.Seo" url-prefix="/news/" content-url="@Model.ContentUrl" /&gt;
/// </code>
/// <para>
/// <c>for</c> binds the model property, <c>url-prefix</c> feeds the search-preview URL,
/// <c>content-url</c> is passed on to the editor, and <c>partial</c> swaps the editor partial
/// for a host-specific rendition (default <c>_SeoEditor</c>).
/// </para>
/// </summary>
[HtmlTargetElement("seo-editor", Attributes = ForAttributeName, TagStructure = TagStructure.WithoutEndTag)]
public sealed class SeoEditorTagHelper : TagHelper
{
    private const string ForAttributeName = "for";

    private readonly IHtmlHelper _htmlHelper;

    public SeoEditorTagHelper(IHtmlHelper htmlHelper)
    {
        _htmlHelper = htmlHelper;
        // Set in the constructor so hosts that omit the partial attribute get the platform editor.
        PartialName = "_SeoEditor";
    }

    /// <summary>The model expression for the <see cref="SeoEditorModel"/> property.</summary>
    [HtmlAttributeName(ForAttributeName)]
    public ModelExpression For { get; set; } = null!;

    /// <summary>
    /// Path of the page URL as humans see it (e.g. <c>/news/</c>); used for the
    /// "Search preview" URL. Defaults to <c>/</c> when empty.
    /// </summary>
    [HtmlAttributeName("url-prefix")]
    public string? UrlPrefix { get; set; }

    /// <summary>Where the public version of the page lives.</summary>
    [HtmlAttributeName("content-url")]
    public string? ContentUrl { get; set; }

    /// <summary>
    /// Names the editor partial to render, defaulting to the platform's <c>_SeoEditor</c>.
    /// </summary>
    [HtmlAttributeName("partial")]
    public string PartialName { get; set; }

    /// <summary>
    /// Filled by the framework with the enclosing view's context, never from a markup attribute.
    /// </summary>
    [HtmlAttributeNotBound, ViewContext]
    public ViewContext ViewContext { get; set; } = null!;

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(output);

        // A null or wrongly typed property fails loudly here, naming both the expression and the
        // type given, so the partial never renders against the wrong model.
        var model = For.Model as SeoEditorModel
                    ?? throw new InvalidOperationException(
                        $"<seo-editor for=\"{For.Name}\"> requires a {nameof(SeoEditorModel)} property; " +
                        $"'{For.Metadata.ModelType.Name}' was given.");

        // Point the helper at the view the tag appears in before rendering.
        ((IViewContextAware)_htmlHelper).Contextualize(ViewContext);

        // The editor partial reads the SeoEditorModel as its model, plus the two
        // display-only values it consumes.
        var viewData = new ViewDataDictionary<SeoEditorModel>(ViewContext.ViewData, model);
        // Without the for-expression's name as prefix, the editor's inputs would post under bare
        // field names and never bind back to the host property; nested views keep their outer
        // prefix too (e.g. "Page.Seo.Title").
        viewData.TemplateInfo.HtmlFieldPrefix = ViewContext.ViewData.TemplateInfo.GetFullHtmlFieldName(For.Name);
        // Blank or whitespace prefixes fall back to "/", so the preview never shows an empty path.
        viewData["SeoUrlPrefix"] = string.IsNullOrWhiteSpace(UrlPrefix) ? "/" : UrlPrefix;
        viewData["SeoContentUrl"] = ContentUrl;

        // The model is passed explicitly because the partial's own view data carries the bound
        // SeoEditorModel instead of the host page's model.
        var html = await _htmlHelper.PartialAsync(PartialName, model, viewData).ConfigureAwait(false);

        // Render in place — no wrapping element of the host's own.
        output.TagName = null;
        // The partial's HTML replaces the self-closing tag as its whole content.
        output.Content.SetHtmlContent(html);
    }
}
