/*
 * Renders a rich-text editor for a model property. The output is a wrapper div that holds the
 * editor's JSON configuration, an optional header with media and mode buttons, and a textarea
 * generated for the bound property. The profile named by Profile is resolved first and drives the
 * wrapper class, the header and the config. The editor's stylesheet and scripts are emitted after
 * the first editor rendered in a request and skipped for later ones.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Editor;
using Zenvavel.Framework.Web.Ui.Editor;

namespace Zenvavel.Framework.Web.Ui;

[HtmlTargetElement("zenvavel-editor", Attributes = ForAttributeName, TagStructure = TagStructure.WithoutEndTag)]
public sealed class ZenvavelEditorTagHelper(
    IHtmlGenerator generator,
    EditorConfigFactory configFactory,
    IAssetUrlResolver assets) : TagHelper
{
    private const string ForAttributeName = "asp-for";
    private const string AssetsRenderedKey = "Zenvavel.Editor.AssetsRendered";

    [ViewContext, HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = null!;

    [HtmlAttributeName(ForAttributeName)]
    public ModelExpression For { get; set; } = null!;

    public string? Profile { get; set; }
    public int? Height { get; set; }
    public string? Placeholder { get; set; }

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        var profile = configFactory.Resolve(Profile);
        // The id is built from the full field name, including any template prefix, with unsafe
        // characters replaced by underscores. It replaces any id the generator set, so the
        // textarea matches the id passed into the JSON config.
        var id = TagBuilder.CreateSanitizedId(ViewContext.ViewData.TemplateInfo.GetFullHtmlFieldName(For.Name), "_");
        var textarea = generator.GenerateTextArea(ViewContext, For.ModelExplorer, For.Name, rows: 10, columns: 0, new { @class = "pe-source", dir = "auto", spellcheck = "false" });
        textarea.Attributes["id"] = id;
        if (!string.IsNullOrWhiteSpace(Placeholder)) textarea.Attributes["placeholder"] = Placeholder;
        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.SetAttribute("class", "pe pe-profile-" + profile.Name);
        output.Attributes.SetAttribute("data-zenvavel-editor", string.Empty);
        output.Attributes.SetAttribute("data-config", configFactory.BuildJson(profile, id, Height));
        // The header is built only when the profile enables the media library or the source view.
        if (profile.MediaLibrary || profile.SourceView) output.Content.AppendHtml(BuildHeader(profile));
        output.Content.AppendHtml("<div class=\"pe-area\">");
        output.Content.AppendHtml(textarea);
        output.Content.AppendHtml("</div>");
        AppendAssetsOnce(output);
    }

    private static IHtmlContent BuildHeader(EditorProfileDescriptor profile)
    {
        var html = new HtmlContentBuilder();
        html.AppendHtml("<div class=\"pe-head\">");
        if (profile.MediaLibrary) html.AppendHtml("<button type=\"button\" class=\"pe-media-btn\" data-pe-add-media><span class=\"pe-media-icon\" aria-hidden=\"true\"></span>افزودن رسانه</button>");
        if (profile.SourceView) html.AppendHtml("<div class=\"pe-modes\" role=\"tablist\"><button type=\"button\" class=\"pe-mode is-active\" data-pe-mode=\"visual\" role=\"tab\">دیداری</button><button type=\"button\" class=\"pe-mode\" data-pe-mode=\"code\" role=\"tab\">کد</button></div>");
        html.AppendHtml("</div>");
        return html;
    }

    private void AppendAssetsOnce(TagHelperOutput output)
    {
        var items = ViewContext.HttpContext.Items;
        // HttpContext.Items lasts for one request, so this flag makes only the first editor in
        // that request add the assets. The flag is set before appending, and every later editor in
        // the request returns here.
        if (items.ContainsKey(AssetsRenderedKey)) return;
        items[AssetsRenderedKey] = true;
        // Assets are written after the wrapper element. The scripts are deferred, so they run
        // after parsing in the order written, with the TinyMCE library first.
        output.PostElement.AppendHtml(
            $"<link rel=\"stylesheet\" href=\"{assets.Url("Platform:css/zenvavel-editor.css")}\">" +
            $"<script src=\"{assets.Url("Platform:tinymce/tinymce.min.js")}\" defer></script>" +
            $"<script src=\"{assets.Url(EditorAssetPaths.MediaPickerScript)}\" defer></script>" +
            $"<script src=\"{assets.Url("Platform:js/zenvavel-editor.js")}\" defer></script>");
    }
}
