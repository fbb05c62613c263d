/*
 * Turns a `zenvavel-otp` element into a div holding a row of single-digit text inputs, plus an
 * optional countdown or trailing note. `ProcessAsync` first queues the component's stylesheet and
 * script, then builds the cells through `BuildDigit` and the timer through `BuildCountdown`. Every
 * cell shares one form field name and is prefilled from model state or the model. Each cell
 * carries data attributes, and the countdown carries its seconds, for the queued script to read.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Globalization;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Renders a one-time-password input (six digits by default) as a left-to-right group of digit cells.
/// </summary>
[HtmlTargetElement("zenvavel-otp", Attributes = ForAttributeName)]
public sealed class ZenvavelOtpTagHelper : TagHelper
{
    private const string ForAttributeName = "asp-for";
    /// <summary>
    /// Upper bound for the cell count; `Length` is clamped into 1..12 before rendering.
    /// </summary>
    private const int MaxLength = 12;
    private readonly IClientAssetQueue _assets;

    public ZenvavelOtpTagHelper(IClientAssetQueue assets)
    {
        _assets = assets;
        Length = 6;
        AutoSubmit = true;
    }

    /// <summary>The bound OTP model property.</summary>
    [HtmlAttributeName(ForAttributeName)]
    public ModelExpression For { get; set; } = null!;

    /// <summary>The view context used to repopulate a previously submitted code.</summary>
    [ViewContext]
    [HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = null!;

    /// <summary>The number of generated input cells. Values less than one render one cell.</summary>
    public int Length { get; set; }

    /// <summary>Optional validity duration in seconds. A zero or negative value displays zero.</summary>
    [HtmlAttributeName("expires-in")]
    public int? ExpiresIn { get; set; }

    /// <summary>Controls whether completed codes are submitted automatically.</summary>
    [HtmlAttributeName("auto-submit")]
    public bool AutoSubmit { get; set; }

    /// <summary>Optional accessible label. A Persian digit-aware label is generated when omitted.</summary>
    public string? Label { get; set; }

    /// <inheritdoc />
    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        _assets.AddStyle(
            "zenvavel-otp-css",
            "Framework.Web:css/zenvavel-otp.css");
        _assets.AddScript(
            "zenvavel-otp-js",
            "Framework.Web:js/zenvavel-otp.js",
            position: ClientAssetPosition.BeforeClosingBody);

        // Clamps the requested count, so a `Length` of 0 renders 1 cell and 20 renders 12.
        var length = Math.Clamp(Length, 1, MaxLength);
        // Resolves the name with any template prefix, so it matches the posted key and the
        // model-state key looked up in `BuildDigit`.
        var fieldName = ViewContext.ViewData.TemplateInfo.GetFullHtmlFieldName(For.Name);
        var localizedLength = PersianDate.ToPersianDigits(length.ToString(CultureInfo.InvariantCulture));

        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.SetAttribute("class", "zenvavel-otp");
        output.Attributes.SetAttribute("data-zenvavel-otp", string.Empty);
        if (AutoSubmit)
            output.Attributes.SetAttribute("data-zenvavel-otp-autosubmit", "true");
        // Strips the helper's own attributes so they are not copied onto the rendered div.
        output.Attributes.RemoveAll(ForAttributeName);
        output.Attributes.RemoveAll("length");
        output.Attributes.RemoveAll("expires-in");
        output.Attributes.RemoveAll("auto-submit");
        output.Attributes.RemoveAll("label");

        var group = new TagBuilder("div");
        group.AddCssClass("zenvavel-otp-group");
        group.Attributes["dir"] = "ltr";
        group.Attributes["role"] = "group";
        // Exposes the cell count as a CSS custom property, formatted with invariant culture so the
        // number stays in ASCII digits.
        group.Attributes["style"] = string.Create(
            CultureInfo.InvariantCulture,
            $"--zenvavel-otp-count:{length}");
        // The fallback label embeds the clamped length in Persian digits.
        group.Attributes["aria-label"] = Label ?? $"کد تأیید {localizedLength} رقمی";

        for (var index = 0; index < length; index++)
        {
            group.InnerHtml.AppendHtml(BuildDigit(fieldName, index, length));
        }

        output.Content.AppendHtml(group);

        // Child content is read only after the cells are built and is rendered below them, inside
        // the meta block.
        var trailing = await output.GetChildContentAsync();
        // With an expiry, any trailing content goes inside the countdown block. Without one,
        // trailing content gets its own meta div only if it is not blank. Otherwise nothing
        // follows the cells.
        if (ExpiresIn is int seconds)
        {
            // Negative durations are floored to zero before display.
            output.Content.AppendHtml(BuildCountdown(Math.Max(seconds, 0), trailing));
        }
        else if (!trailing.IsEmptyOrWhiteSpace)
        {
            var meta = new TagBuilder("div");
            meta.AddCssClass("zenvavel-otp-meta");
            meta.InnerHtml.AppendHtml(trailing);
            output.Content.AppendHtml(meta);
        }
    }

    private TagBuilder BuildDigit(string name, int index, int length)
    {
        var input = new TagBuilder("input");
        input.TagRenderMode = TagRenderMode.SelfClosing;
        input.AddCssClass("zenvavel-otp-input");
        input.Attributes["type"] = "text";
        input.Attributes["name"] = name;
        input.Attributes["inputmode"] = "numeric";
        input.Attributes["pattern"] = "[0-9]*";
        input.Attributes["maxlength"] = "1";
        // Only the first cell offers `one-time-code` autocomplete; the rest turn autocomplete off.
        input.Attributes["autocomplete"] = index == 0 ? "one-time-code" : "off";
        input.Attributes["aria-label"] =
            "رقم " +
            PersianDate.ToPersianDigits((index + 1).ToString(CultureInfo.InvariantCulture)) +
            " از " +
            PersianDate.ToPersianDigits(length.ToString(CultureInfo.InvariantCulture));
        input.Attributes["data-zenvavel-otp-digit"] = string.Empty;

        // A posted attempt in model state takes priority over the model value. The model value is
        // used only when it is a string; otherwise the cell falls through to empty.
        var value = ViewContext.ViewData.ModelState.TryGetValue(name, out var state)
            ? state.AttemptedValue
            : For.Model as string;

        value ??= string.Empty;
        // Persian digits are normalised to ASCII before picking the character for this position.
        // For example, with a value of "12a4", cell 2 sees 'a' and stays empty, and any cell past
        // the end also stays empty.
        var ascii = PersianDate.ToAsciiDigits(value);
        if (index < ascii.Length && char.IsAsciiDigit(ascii[index]))
        {
            input.Attributes["value"] = ascii[index].ToString();
            input.AddCssClass("is-filled");
        }

        return input;
    }

    private static TagBuilder BuildCountdown(int seconds, TagHelperContent? trailing)
    {
        var meta = new TagBuilder("div");
        meta.AddCssClass("zenvavel-otp-meta");

        var text = new TagBuilder("span");
        text.InnerHtml.AppendHtml("<i class=\"ri-time-line\" aria-hidden=\"true\"></i> اعتبار کد: ");

        var countdown = new TagBuilder("strong");
        countdown.Attributes["data-zenvavel-otp-countdown"] = string.Empty;
        // The raw seconds are kept for the script, while the visible text is mm:ss. For example,
        // 125 becomes "02:05", then is converted to Persian digits.
        countdown.Attributes["data-seconds"] = seconds.ToString(CultureInfo.InvariantCulture);
        countdown.Attributes["role"] = "timer";
        countdown.InnerHtml.Append(
            PersianDate.ToPersianDigits(string.Create(
                CultureInfo.InvariantCulture,
                $"{seconds / 60:00}:{seconds % 60:00}")));

        text.InnerHtml.AppendHtml(countdown);
        meta.InnerHtml.AppendHtml(text);
        // Trailing child content follows the timer inside the same meta block, and is skipped when
        // blank.
        if (trailing is { IsEmptyOrWhiteSpace: false })
            meta.InnerHtml.AppendHtml(trailing);

        return meta;
    }
}
