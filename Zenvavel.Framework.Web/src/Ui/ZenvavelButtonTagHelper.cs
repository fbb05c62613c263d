/*
 * Turns a zenvavel-button element into a styled button element whose content is wrapped in a label
 * span, with an optional icon first. The option attributes are removed from the output, so the
 * rendered button carries only the generated attributes and any others the author wrote.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Zenvavel.Framework.Web.Ui;

[HtmlTargetElement("zenvavel-button")]
public sealed class ZenvavelButtonTagHelper : TagHelper
{
    public string Type { get; set; } = "button";
    public string Variant { get; set; } = "primary";
    public string? Icon { get; set; }
    public bool Block { get; set; }
    [HtmlAttributeName("busy-text")] public string? BusyText { get; set; }

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Child content is read before the element is rewritten, so the author's inner markup
        // becomes the label text.
        var childContent = await output.GetChildContentAsync();
        var existingClass = output.Attributes["class"]?.Value;
        output.TagName = "button";
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.SetAttribute("type", Type);
        // Classes written on the element are kept and placed after the generated ones. Block adds
        // w-100.
        output.Attributes.SetAttribute("class", $"btn btn-{Variant} zenvavel-btn{(Block ? " w-100" : string.Empty)}{(existingClass is null ? string.Empty : $" {existingClass}")}");
        output.Attributes.RemoveAll("variant");
        output.Attributes.RemoveAll("icon");
        output.Attributes.RemoveAll("block");
        output.Attributes.RemoveAll("busy-text");
        if (!string.IsNullOrWhiteSpace(BusyText)) output.Attributes.SetAttribute("data-zenvavel-busy-text", BusyText);
        var label = new TagBuilder("span");
        label.AddCssClass("zenvavel-btn-label");
        if (!string.IsNullOrWhiteSpace(Icon))
        {
            var icon = new TagBuilder("i");
            // The trimmed Icon value becomes the icon's CSS class list, and the icon is hidden
            // from assistive technology.
            icon.AddCssClass(Icon.Trim());
            icon.Attributes["aria-hidden"] = "true";
            label.InnerHtml.AppendHtml(icon);
        }
        label.InnerHtml.AppendHtml(childContent);
        output.Content.SetHtmlContent(label);
    }
}
