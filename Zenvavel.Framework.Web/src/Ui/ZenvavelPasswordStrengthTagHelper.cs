/*
 * Renders the password-policy meter: the tag helper swaps its element for markup built by
 * `PasswordStrengthMeter.Build` from the configured Identity `PasswordOptions`. The same `Build`
 * is called by the password field helper, so both show the same rules. The policy values are
 * written as data attributes for client script and also listed as visible rule items.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Renders the reusable password-policy meter used by authentication and
/// profile forms. Password rule values are taken from the host's Identity
/// configuration so the UI cannot silently drift from validation.
/// </summary>
[HtmlTargetElement(
    "zenvavel-password-strength",
    TagStructure = TagStructure.WithoutEndTag)]
public sealed class ZenvavelPasswordStrengthTagHelper(
    IOptions<IdentityOptions> identityOptions) : TagHelper
{
    /// <inheritdoc />
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // A null tag name drops the element itself, leaving only the generated meter.
        output.TagName = null;
        output.Content.SetHtmlContent(PasswordStrengthMeter.Build(identityOptions.Value.Password));
    }
}

internal static class PasswordStrengthMeter
{
    public static TagBuilder Build(PasswordOptions policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        var meter = new TagBuilder("div");
        meter.AddCssClass("zenvavel-password-strength");
        meter.Attributes["data-zenvavel-password-strength"] = string.Empty;
        // Policy values are written as data attributes; bools become lowercase "true"/"false".
        meter.Attributes["data-min-length"] = policy.RequiredLength.ToString();
        meter.Attributes["data-require-digit"] = policy.RequireDigit.ToString().ToLowerInvariant();
        meter.Attributes["data-require-lowercase"] = policy.RequireLowercase.ToString().ToLowerInvariant();
        meter.Attributes["data-require-uppercase"] = policy.RequireUppercase.ToString().ToLowerInvariant();
        meter.Attributes["data-require-symbol"] = policy.RequireNonAlphanumeric.ToString().ToLowerInvariant();

        var header = new TagBuilder("div");
        header.AddCssClass("zenvavel-password-strength-header");
        var label = new TagBuilder("span");
        label.InnerHtml.Append("قدرت گذرواژه");
        var state = new TagBuilder("strong");
        state.Attributes["data-password-strength-label"] = string.Empty;
        state.Attributes["aria-live"] = "polite";
        // Initial status text. `aria-live` makes screen readers announce later changes to it.
        state.InnerHtml.Append("وارد نشده");
        header.InnerHtml.AppendHtml(label);
        header.InnerHtml.AppendHtml(state);
        meter.InnerHtml.AppendHtml(header);

        var bars = new TagBuilder("div");
        bars.AddCssClass("zenvavel-password-strength-bars");
        bars.Attributes["aria-hidden"] = "true";
        // Four empty spans form the strength bar segments; they are hidden from assistive
        // technology.
        for (var index = 0; index < 4; index++)
        {
            bars.InnerHtml.AppendHtml(new TagBuilder("span"));
        }
        meter.InnerHtml.AppendHtml(bars);

        var rules = new TagBuilder("ul");
        rules.AddCssClass("zenvavel-password-rules");
        // The length rule is always listed, while the other rules appear only when the policy
        // requires them. For example, with only `RequireDigit` set, the list has two items: length
        // and digit.
        AddRule(rules, "length", $"حداقل {policy.RequiredLength} نویسه");
        if (policy.RequireDigit)
            AddRule(rules, "digit", "حداقل یک عدد");
        if (policy.RequireLowercase)
            AddRule(rules, "lowercase", "حداقل یک حرف کوچک انگلیسی");
        if (policy.RequireUppercase)
            AddRule(rules, "uppercase", "حداقل یک حرف بزرگ انگلیسی");
        if (policy.RequireNonAlphanumeric)
            AddRule(rules, "symbol", "حداقل یک نماد مانند ! یا @");
        meter.InnerHtml.AppendHtml(rules);

        return meter;
    }

    private static void AddRule(TagBuilder list, string name, string text)
    {
        var item = new TagBuilder("li");
        // The rule name tags each item so script can mark it individually.
        item.Attributes["data-password-rule"] = name;
        var icon = new TagBuilder("i");
        icon.AddCssClass("ri-checkbox-blank-circle-line");
        icon.Attributes["aria-hidden"] = "true";
        item.InnerHtml.AppendHtml(icon);
        item.InnerHtml.Append(text);
        list.InnerHtml.AppendHtml(item);
    }
}
