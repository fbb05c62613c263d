using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Renders an opinionated Zenvavel form field: a themed label, text input,
/// and validation message from a single tag, so pages never hand-build form
/// markup. Styling and markup changes land here instead of in every page.
/// <code>&lt;zenvavel-field asp-for="Name" icon="ri-barcode-line" placeholder="…" /&gt;</code>
/// </summary>
[HtmlTargetElement("zenvavel-field", Attributes = "asp-for")]
public sealed class ZenvavelFieldTagHelper : TagHelper
{
    readonly IHtmlGenerator _generator;

    public ZenvavelFieldTagHelper(IHtmlGenerator generator)
    {
        _generator = generator;
        InputType = "text";
    }

    /// <summary>The model property the field binds (for asp-for).</summary>
    [HtmlAttributeName("asp-for")]
    public ModelExpression For { get; set; } = null!;

    /// <summary>The rendering context (for validation/model state).</summary>
    [ViewContext]
    [HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = null!;

    /// <summary>The label text (themed label class).</summary>
    public string? Label { get; set; }

    /// <summary>Icon class rendered in the icon holder (e.g. "ri-barcode-line").</summary>
    public string? Icon { get; set; }

    /// <summary>The placeholder text.</summary>
    public string? Placeholder { get; set; }

    /// <summary>The HTML5 input type; defaults to "text".</summary>
    [HtmlAttributeName("input-type")]
    public string? InputType { get; set; }

    /// <summary>The autocomplete hint (e.g. "off", "one-time-code").</summary>
    public string? Autocomplete { get; set; }

    /// <summary>The text direction (e.g. "ltr" for codes and English-only values).</summary>
    public string? Dir { get; set; }

    /// <summary>The small helper text rendered below the input (accepted values, hints).</summary>
    public string? Hint { get; set; }

    /// <summary>The input pattern (client-side hint only; server validation still applies).</summary>
    public string? Pattern { get; set; }

    /// <summary>The virtual-keyboard hint (e.g. "numeric").</summary>
    public string? Inputmode { get; set; }

    /// <summary>Emit the autofocus attribute.</summary>
    public bool Autofocus { get; set; }

    /// <summary>Render a required-field asterisk marker next to the label.</summary>
    [HtmlAttributeName("required-marker")]
    public bool RequiredMarker { get; set; }

    /// <inheritdoc />
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // The element wraps themed markup; replace it with a field block.
        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.SetAttribute(
            "class",
            MergeClasses("zenvavel-field", output.Attributes["class"]?.Value));

        RemoveComponentAttributes(output);

        // GenerateLabel returns null when there is nothing to label; the marker is then skipped
        // with it.
        var label = _generator.GenerateLabel(
            ViewContext,
            For.ModelExplorer,
            For.Name,
            Label,
            new { @class = "form-label zenvavel-field-label" });
        if (label is not null)
        {
            if (RequiredMarker)
            {
                AppendRequiredMarker(label);
            }

            output.Content.AppendHtml(label);
        }

        // The case-insensitive comparer keeps a later write like "Required" from adding a
        // duplicate key.
        var attributes = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["class"] = "form-control zenvavel-control",
            ["type"] = InputType,
        };
        AddOptional(attributes, "placeholder", Placeholder);
        AddOptional(attributes, "autocomplete", Autocomplete);
        AddOptional(attributes, "dir", Dir);
        AddOptional(attributes, "pattern", Pattern);
        AddOptional(attributes, "inputmode", Inputmode);
        if (For.Metadata.IsRequired)
        {
            attributes["required"] = "required";
        }

        if (Autofocus)
        {
            attributes["autofocus"] = "autofocus";
        }

        // Passing For.Model lets the generator give ModelState's attempted value priority, so a
        // rejected entry stays visible.
        var textbox = _generator.GenerateTextBox(
            ViewContext,
            For.ModelExplorer,
            For.Name,
            For.Model,
            null,
            attributes);

        var wrap = new TagBuilder("div");
        wrap.AddCssClass("zenvavel-control-wrap");
        if (!string.IsNullOrWhiteSpace(Icon))
        {
            var icon_holder = new TagBuilder("span");
            icon_holder.AddCssClass("zenvavel-control-icon");
            icon_holder.Attributes["aria-hidden"] = "true";
            var icon = new TagBuilder("i");
            icon.AddCssClass(Icon.Trim());
            icon_holder.InnerHtml.AppendHtml(icon);
            wrap.InnerHtml.AppendHtml(icon_holder);
            // The padding class is added only with an icon, so a field without one keeps its
            // normal inset.
            textbox.AddCssClass("zenvavel-control-with-icon");
        }

        wrap.InnerHtml.AppendHtml(textbox);
        output.Content.AppendHtml(wrap);

        if (!string.IsNullOrWhiteSpace(Hint))
        {
            var hint = new TagBuilder("div");
            hint.AddCssClass("form-text zenvavel-field-hint");
            hint.InnerHtml.Append(Hint);
            output.Content.AppendHtml(hint);
        }

        // An empty span is generated even without errors, so client-side validation has a target
        // to fill.
        var validation = _generator.GenerateValidationMessage(
            ViewContext,
            For.ModelExplorer,
            For.Name,
            null,
            "span",
            new { @class = "text-danger zenvavel-field-validation" });
        if (validation is not null)
        {
            output.Content.AppendHtml(validation);
        }
    }

    static void AddOptional(IDictionary<string, object?> attributes, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            attributes[name] = value;
        }
    }

    /// <summary>
    /// Caller classes are appended after the required one, never replacing it.
    /// </summary>
    static string MergeClasses(string required, object? existing) =>
        existing is null ? required : $"{required} {existing}";

    static void AppendRequiredMarker(TagBuilder label)
    {
        var marker = new TagBuilder("span");
        marker.AddCssClass("zenvavel-required-marker");
        marker.Attributes["aria-hidden"] = "true";
        marker.InnerHtml.Append("*");
        label.InnerHtml.AppendHtml(marker);
    }

    /// <summary>
    /// Bound attributes must be listed here or they are copied onto the output div; keep this list
    /// in step with the properties.
    /// </summary>
    static void RemoveComponentAttributes(TagHelperOutput output)
    {
        foreach (var attribute in new[] { "asp-for", "label", "icon", "placeholder", "input-type", "autocomplete", "dir", "hint", "pattern", "inputmode", "autofocus", "required-marker" })
        {
            output.Attributes.RemoveAll(attribute);
        }
    }
}
