/*
 * Renders a guide help button in Razor views in place of a self-closing zenvavel-guide element,
 * which leaves no tag of its own. It takes the audience and topic key from attributes or from the
 * ambient guide context, canonicalizes the key, and asks the guide library whether that topic is
 * available. Only an available topic queues the guide stylesheet and script and emits an
 * HTML-encoded button whose URL is /guide/{audience}/{key} under the request path base.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Guides;

namespace Zenvavel.Framework.Web.Guides;

[HtmlTargetElement("zenvavel-guide", TagStructure = TagStructure.WithoutEndTag)]
public sealed class GuideTagHelper : TagHelper
{
    private readonly IGuideLibrary guides;
    private readonly IGuideTopicCatalog topics;
    private readonly IGuideContext guideContext;
    private readonly IClientAssetQueue assets;
    private const string StyleId = "zenvavel-guide-css";
    private const string ScriptId = "zenvavel-guide-js";
    public GuideTagHelper(IGuideLibrary guides, IGuideTopicCatalog topics, IGuideContext guideContext, IClientAssetQueue assets) { this.guides = guides; this.topics = topics; this.guideContext = guideContext; this.assets = assets; }
    [HtmlAttributeName("key")] public string? Key { get; set; }
    [HtmlAttributeName("audience")] public GuideAudience? Audience { get; set; }
    [HtmlAttributeName("label")] public string? Label { get; set; }
    [HtmlAttributeName("variant")] public GuideButtonVariant Variant { get; set; }
    [HtmlAttributeNotBound, ViewContext] public ViewContext ViewContext { get; set; } = default!;
    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Clearing the tag and content first means every early return below leaves nothing of the
        // element on the page.
        output.TagName = null; output.Content.SetContent(string.Empty);
        // An explicit audience wins. Without a key attribute, the context's audience is used. With
        // a key but no audience, Public is used, so key="orders" alone targets the public guide.
        var audience = Audience ?? (Key is null ? guideContext.Audience : GuideAudience.Public);
        var key = GuideTopicKey.Canonicalize(Key ?? guideContext.Key);
        // A key that canonicalizes to null renders nothing.
        if (key is null) return;
        var token = ViewContext.HttpContext.RequestAborted;
        // The request-aborted token cancels the lookup if the client disconnects.
        if (!await guides.IsAvailableAsync(audience, key, token).ConfigureAwait(false)) return;
        // Assets are queued only after the availability check, so pages with no available guide
        // don't reference them.
        assets.AddStyle(StyleId, "framework:css/zenvavel-guide.css"); assets.AddScript(ScriptId, "framework:js/zenvavel-guide.js", ClientAssetPosition.BeforeClosingBody, 0, true, false, false);
        var audienceName = GuideAudiences.Name(audience);
        // A topic missing from the catalog still renders, with an empty screen title.
        var screen = topics.Find(audience, key)?.Title ?? string.Empty;
        // Blank or whitespace labels fall back to the fixed default text; other labels are
        // trimmed.
        var label = string.IsNullOrWhiteSpace(Label) ? "راهنما" : Label.Trim();
        var url = $"{ViewContext.HttpContext.Request.PathBase}/guide/{audienceName}/{key}";
        output.Content.AppendHtml($"""<button type="button" class="zenvavel-guide-trigger {VariantClass()}" data-zenvavel-guide data-guide-url="{HtmlEncoder.Default.Encode(url)}" data-guide-screen="{HtmlEncoder.Default.Encode(screen)}" aria-haspopup="dialog" title="{HtmlEncoder.Default.Encode(label)}">{Icon()}<span class="zenvavel-guide-trigger-label">{HtmlEncoder.Default.Encode(label)}</span></button>""");
    }
    private string VariantClass() => Variant switch { GuideButtonVariant.Topbar => "zenvavel-guide-trigger-topbar", GuideButtonVariant.Floating => "zenvavel-guide-trigger-floating", _ => "zenvavel-guide-trigger-inline" };
    /// <summary>
    /// The icon is aria-hidden, so the label span and title carry the accessible name.
    /// </summary>
    private static string Icon() => """<svg class="zenvavel-guide-trigger-icon" viewBox="0 0 24 24" aria-hidden="true" focusable="false"><circle cx="12" cy="12" r="9.25" fill="none" stroke="currentColor" stroke-width="1.5"/><path d="M9.4 9.3a2.7 2.7 0 1 1 3.5 2.6c-.6.2-.9.7-.9 1.3v.6" fill="none" stroke="currentColor" stroke-width="1.6" stroke-linecap="round"/><circle cx="12" cy="16.7" r="1.05" fill="currentColor"/></svg>""";
}
