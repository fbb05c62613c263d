/*
 * Turns a `zenvavel-password` element into a field wrapper: a label, an input group with a lock
 * icon, the password input and a visibility toggle, an optional policy meter, and a validation
 * message. Label, input and validation markup come from the injected `IHtmlGenerator` using the
 * bound `For` expression. The Identity password policy supplies the input's `minlength` and feeds
 * `PasswordStrengthMeter.Build`, so both follow the same configured rules.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Renders a password field with RTL accessible validation, generated ASP.NET
/// Core metadata, a visibility control and an optional strength meter.
/// </summary>
[HtmlTargetElement("zenvavel-password", Attributes = "asp-for")]
public sealed class ZenvavelPasswordTagHelper(
    IHtmlGenerator generator,
    IOptions<IdentityOptions> identityOptions) : TagHelper
{
    /// <summary>The bound model property used for accessibility wiring and validation messages.</summary>
    [HtmlAttributeName("asp-for")]
    public ModelExpression For { get; set; } = null!;

    /// <summary>The current view context used to resolve model state and errors.</summary>
    [ViewContext]
    [HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = null!;

    /// <summary>Optional visible, accessible label. It defaults to display metadata when available.</summary>
    public string? Label { get; set; }

    /// <summary>Optional placeholder text for the input.</summary>
    public string? Placeholder { get; set; }

    /// <summary>Optional autocomplete token, e.g. <c>new-password</c>.</summary>
    public string? Autocomplete { get; set; }

    /// <summary>Shows the password policy meter below the input.</summary>
    [HtmlAttributeName("show-strength")]
    public bool ShowStrength { get; set; }

    /// <summary>
    /// Client-side match target. Use it within a form to request a second
    /// password field to confirm an exact password entry.
    /// </summary>
    [HtmlAttributeName("confirm-for")]
    public string? ConfirmFor { get; set; }

    /// <summary>Appends a visual required marker to the generated label.</summary>
    [HtmlAttributeName("required-marker")]
    public bool RequiredMarker { get; set; }

    /// <inheritdoc />
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // One policy instance drives both the `minlength` attribute and the optional meter.
        var policy = identityOptions.Value.Password;
        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;
        // The component classes come first and any author-supplied classes are appended; for
        // example, "zenvavel-field zenvavel-password-field" plus "mt-3".
        output.Attributes.SetAttribute(
            "class",
            MergeClasses("zenvavel-field zenvavel-password-field", output.Attributes["class"]?.Value));
        RemoveComponentAttributes(output);

        // When `Label` is null, the generator derives the text from the model metadata.
        var label = generator.GenerateLabel(
            ViewContext,
            For.ModelExplorer,
            For.Name,
            labelText: Label,
            htmlAttributes: new { @class = "form-label zenvavel-field-label" });

        // If the generator returns no label, the required marker is skipped too.
        if (label is not null)
        {
            if (RequiredMarker)
                AppendRequiredMarker(label);
            output.Content.AppendHtml(label);
        }

        // Keys are compared case-insensitively. `autocomplete` defaults to "new-password", and
        // `minlength` mirrors the policy's required length.
        var inputAttributes = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["class"] = "form-control zenvavel-control zenvavel-control-with-icon zenvavel-password-input",
            ["autocomplete"] = Autocomplete ?? "new-password",
            ["data-zenvavel-password-input"] = string.Empty,
            ["minlength"] = policy.RequiredLength.ToString()
        };

        // The `required` attribute comes only from model metadata, not from `RequiredMarker`.
        if (For.Metadata.IsRequired)
            inputAttributes["required"] = "required";

        // The confirm target is emitted only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(ConfirmFor))
            inputAttributes["data-zenvavel-confirm-for"] = ConfirmFor;

        if (!string.IsNullOrWhiteSpace(Placeholder))
            inputAttributes["placeholder"] = Placeholder;

        var inputWrap = new TagBuilder("div");
        inputWrap.AddCssClass("zenvavel-control-wrap zenvavel-password-control");
        var icon = new TagBuilder("span");
        icon.AddCssClass("zenvavel-control-icon");
        icon.Attributes["aria-hidden"] = "true";
        var lockIcon = new TagBuilder("i");
        lockIcon.AddCssClass("ri-lock-password-line");
        icon.InnerHtml.AppendHtml(lockIcon);
        inputWrap.InnerHtml.AppendHtml(icon);

        // No explicit value is supplied to the generator.
        var input = generator.GeneratePassword(
            ViewContext,
            For.ModelExplorer,
            For.Name,
            value: null,
            htmlAttributes: inputAttributes);

        inputWrap.InnerHtml.AppendHtml(input);
        // `type="button"` keeps the toggle from submitting the enclosing form. The label and
        // `aria-pressed` describe its initial, hidden state.
        var toggle = new TagBuilder("button");
        toggle.AddCssClass("zenvavel-password-toggle");
        toggle.Attributes["type"] = "button";
        toggle.Attributes["data-zenvavel-password-toggle"] = string.Empty;
        toggle.Attributes["aria-label"] = "نمایش گذرواژه";
        toggle.Attributes["aria-pressed"] = "false";
        var showIcon = new TagBuilder("i");
        showIcon.AddCssClass("ri-eye-line");
        showIcon.Attributes["aria-hidden"] = "true";
        toggle.InnerHtml.AppendHtml(showIcon);
        inputWrap.InnerHtml.AppendHtml(toggle);

        output.Content.AppendHtml(inputWrap);

        // The meter sits between the input group and the validation message.
        if (ShowStrength)
            output.Content.AppendHtml(PasswordStrengthMeter.Build(policy));

        // The validation span is appended only when the generator returns one.
        var validation = generator.GenerateValidationMessage(
            ViewContext,
            For.ModelExplorer,
            For.Name,
            message: null,
            tag: "span",
            htmlAttributes: new { @class = "text-danger zenvavel-field-validation" });

        if (validation is not null)
            output.Content.AppendHtml(validation);
    }

    private static string MergeClasses(string required, object? existing)
        => existing is null ? required : $"{required} {existing}";

    private static void AppendRequiredMarker(TagBuilder label)
    {
        var marker = new TagBuilder("span");
        marker.AddCssClass("zenvavel-required-marker");
        marker.Attributes["aria-hidden"] = "true";
        // The asterisk is visual only, since the marker is hidden from assistive technology.
        marker.InnerHtml.Append("*");
        label.InnerHtml.AppendHtml(marker);
    }

    private static void RemoveComponentAttributes(TagHelperOutput output)
    {
        // These names match the helper's bound attributes; left in place, they would render on the
        // wrapper div.
        foreach (var name in new[]
        {
            "asp-for", "label", "placeholder", "autocomplete", "show-strength",
            "confirm-for", "required-marker"
        })
        {
            output.Attributes.RemoveAll(name);
        }
    }
}
