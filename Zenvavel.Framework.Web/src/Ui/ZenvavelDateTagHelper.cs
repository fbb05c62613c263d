/*
 * Turns a self-closing zenvavel-date element into a div holding a label, a date input wrapped with
 * an icon, an optional hint and, for model-bound fields, a validation message. Process checks that
 * asp-for or name is set, normalizes the calendar, queues the Persian picker's assets only for the
 * persian calendar, then passes that calendar to AppendLabel and BuildControl. The value shown is
 * ModelState's attempted value when there is one, otherwise the bound model or Value. Format,
 * TryEpochMilliseconds and TryGregorianValue turn that value into Shamsi display text, Unix
 * milliseconds and Gregorian text. Min and Max are parsed with PersianDate.TryParseDate and
 * emitted in invariant yyyy-MM-dd form.
 */
using System.Globalization;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Globalization;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Renders a date/datetime field in one tag. Persian is the default and
/// displays Shamsi digits; Gregorian emits the native bound input. Output
/// shape is shared with <see cref="ZenvavelFieldTagHelper"/>: Razor never
/// decides which assets belong to this tag.
/// <code>&lt;zenvavel-date asp-for="AppointmentDate" with-time placeholder="…" /&gt;</code>
/// </summary>
[HtmlTargetElement("zenvavel-date", Attributes = "asp-for", TagStructure = TagStructure.WithoutEndTag)]
[HtmlTargetElement("zenvavel-date", Attributes = "name", TagStructure = TagStructure.WithoutEndTag)]
public sealed class ZenvavelDateTagHelper : TagHelper
{
    /// <summary>
    /// Serves both for attribute binding and for stripping attributes from the output;
    /// NameAttributeName is also the name attribute written on plain inputs.
    /// </summary>
    const string ForAttributeName = "asp-for";
    const string NameAttributeName = "name";

    readonly IHtmlGenerator _generator;
    readonly IClientAssetQueue _assets;

    /// <summary>
    /// Defaults are set here and are then replaced by any matching attribute on the tag, so an
    /// empty tag renders a clearable Persian date-only field with a calendar icon.
    /// </summary>
    public ZenvavelDateTagHelper(IHtmlGenerator generator, IClientAssetQueue assets)
    {
        _generator = generator;
        _assets = assets;
        Icon = "ri-calendar-2-line";
        Clearable = true;
        Calendar = "persian";
    }

    /// <summary>The model property the date field binds.</summary>
    [HtmlAttributeName(ForAttributeName)]
    public ModelExpression? For { get; set; }

    /// <summary>Control/input name when there is no model property (filter rows).</summary>
    [HtmlAttributeName(NameAttributeName)]
    public string? Name { get; set; }

    /// <summary>Optional initial value when there is no model property.</summary>
    public object? Value { get; set; }

    /// <summary>Control height: <c>sm</c>, <c>lg</c>, or empty for default.</summary>
    public string? Size { get; set; }

    /// <summary>Rendering context for validation/model state.</summary>
    [ViewContext]
    [HtmlAttributeNotBound]
    public ViewContext? ViewContext { get; set; }

    /// <summary>The label text.</summary>
    public string? Label { get; set; }

    /// <summary>Icon class; defaults to <c>ri-calendar-2-line</c>.</summary>
    public string? Icon { get; set; }

    /// <summary>The placeholder text.</summary>
    public string? Placeholder { get; set; }

    /// <summary>The small helper text rendered below the input.</summary>
    public string? Hint { get; set; }

    /// <summary>Render a required-field <c>*</c> marker on the label.</summary>
    [HtmlAttributeName("required-marker")]
    public bool RequiredMarker { get; set; }

    /// <summary>Include a time portion (Shamsi datetime). Default: date only.</summary>
    [HtmlAttributeName("with-time")]
    public bool WithTime { get; set; }

    /// <summary>Lower boundary (calendar date in the active calendar).</summary>
    public string? Min { get; set; }

    /// <summary>Upper boundary (calendar date in the active calendar).</summary>
    public string? Max { get; set; }

    /// <summary>Render the clear (×) control. Default true; false = required field.</summary>
    public bool Clearable { get; set; }

    /// <summary>Persian picker start view: <c>day</c>, <c>month</c>, <c>year</c>.</summary>
    [HtmlAttributeName("start-view")]
    public string? StartView { get; set; }

    /// <summary>
    /// <c>persian</c> (default) emits the Persian picker with Shamsi digits;
    /// <c>gregorian</c> emits the native bound Gregorian input.
    /// </summary>
    public string Calendar { get; set; }

    /// <inheritdoc />
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // A whitespace-only name counts as missing, and the exception is raised while the view
        // renders, not at compile time.
        if (For is null && string.IsNullOrWhiteSpace(Name))
        {
            throw new InvalidOperationException("<zenvavel-date> needs either asp-for (a model property) or name (a plain field).");
        }

        // NormalizeCalendar throws on any other value, and it runs before any asset is queued or
        // the output is changed.
        var calendar = NormalizeCalendar();
        if (calendar == "persian")
        {
            // The Persian picker needs the persian-date dependency plus the framework stylesheet
            // and script, with the script placed before the closing body tag; gregorian queues
            // nothing because it relies on the browser's native input.
            _assets.Require("persian-date");
            _assets.AddStyle("zenvavel-datepicker-css", "Framework.Web:css/zenvavel-datepicker.css");
            _assets.AddScript(
                "zenvavel-datepicker-js",
                "Framework.Web:js/zenvavel-datepicker.js",
                ClientAssetPosition.BeforeClosingBody);
        }

        // The tag is declared without an end tag, so the mode has to be switched for the div to
        // take content.
        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;
        // The component classes come first and any class written by the page author is appended
        // after them.
        output.Attributes.SetAttribute("class", Merge("zenvavel-field zenvavel-datefield", output.Attributes["class"]?.Value));
        // Strips the component's own attributes so they do not show up on the rendered div.
        RemoveComponentAttributes(output);

        // The order of the appends fixes the markup order: label, control, hint, validation
        // message.
        AppendLabel(output, calendar);
        output.Content.AppendHtml(BuildControl(calendar));

        if (!string.IsNullOrWhiteSpace(Hint))
        {
            var hint = new TagBuilder("div");
            hint.AddCssClass("form-text zenvavel-field-hint");
            hint.InnerHtml.Append(Hint);
            output.Content.AppendHtml(hint);
        }

        // Only model-bound fields get a validation message; plain name fields have no ModelState
        // entry to report.
        if (For is not null)
        {
            var validation = _generator.GenerateValidationMessage(
                ViewContext!,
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
    }

    /// <summary>
    /// A bound field always asks the generator for a label, which falls back to the property's
    /// display name when Label is empty; a plain field gets a label only when Label has text.
    /// </summary>
    void AppendLabel(TagHelperOutput output, string calendar)
    {
        TagBuilder? label;
        if (For is not null)
        {
            label = _generator.GenerateLabel(
                ViewContext!,
                For.ModelExplorer,
                For.Name,
                Label,
                new { @class = "form-label zenvavel-field-label" });
        }
        else if (!string.IsNullOrWhiteSpace(Label))
        {
            label = new TagBuilder("label");
            label.AddCssClass("form-label zenvavel-field-label");
            // CreateSanitizedId replaces characters that are invalid in an id, so a name of
            // filter.from gives filter_from, the same id BuildPlainInput gives the input.
            label.Attributes["for"] = TagBuilder.CreateSanitizedId(Name, "_");
            label.InnerHtml.Append(Label);
        }
        else
        {
            return;
        }

        // The generator can return null, in which case no label is written.
        if (label is null)
        {
            return;
        }

        // Point the label at the visible Shamsi input.
        if (calendar == "persian")
        {
            // Overrides the generated for so it equals the id that BuildPersianControl puts on the
            // visible input; the gregorian label keeps the id produced for its input.
            label.Attributes["for"] = DisplayInputId();
        }
        if (RequiredMarker)
        {
            AppendRequiredMarker(label);
        }

        output.Content.AppendHtml(label);
    }

    /// <summary>
    /// NormalizeCalendar has already limited the value, so the fallback arm only ever sees persian.
    /// </summary>
    TagBuilder BuildControl(string calendar) => calendar switch
    {
        "gregorian" => BuildGregorianControl(),
        _ => BuildPersianControl(),
    };

    TagBuilder BuildPersianControl()
    {
        var classes = "form-control zenvavel-control zenvavel-control-with-icon zenvavel-date-input";
        // A Size of sm adds form-control-sm; any other text is appended the same way without
        // checking.
        if (!string.IsNullOrWhiteSpace(Size))
        {
            classes += " form-control-" + Size.Trim();
        }

        // Keys are case-insensitive, so later writes such as required replace an entry instead of
        // adding a second one.
        var attributes = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["class"] = classes,
            ["type"] = "text",
            ["dir"] = "ltr",
            ["inputmode"] = "numeric",
            ["autocomplete"] = "off",
            ["spellcheck"] = "false",
            ["data-zenvavel-date"] = string.Empty,
            ["data-zenvavel-date-calendar"] = "persian",
            ["data-zenvavel-date-format"] = WithTime ? "YYYY/MM/DD HH:mm" : "YYYY/MM/DD",
            ["placeholder"] = Placeholder ?? (WithTime ? PersianDate.ToPersianDigits("1400/01/01 00:00") : PersianDate.ToPersianDigits("1400/01/01")),
        };

        if (WithTime)
        {
            attributes["data-zenvavel-date-time"] = "true";
        }

        if (!string.IsNullOrWhiteSpace(StartView))
        {
            attributes["data-zenvavel-date-view"] = StartView.Trim().ToLowerInvariant();
        }

        if (!Clearable)
        {
            attributes["data-zenvavel-date-required"] = "true";
        }

        // A boundary that is blank or fails to parse is silently left out.
        AddBoundary(attributes, "data-zenvavel-date-min", Min);
        AddBoundary(attributes, "data-zenvavel-date-max", Max);
        // The null-conditional makes a plain name field never required here.
        if (For?.Metadata.IsRequired == true)
        {
            attributes["required"] = "required";
        }

        var model = For is null ? Value : For.Model;

        // On a failed submission prefer ModelState's attempted value over the
        // stored model, so a rejected value is shown rather than replaced.
        var attempted = AttemptedValue();
        // Only null falls through to the model, so an empty attempted string still takes
        // precedence over a stored date.
        var picked = attempted ?? model;
        var display = Format(picked);
        // The epoch and Gregorian attributes are written only when the value can be converted;
        // text that cannot be parsed is shown but gives the picker no initial date.
        if (TryEpochMilliseconds(picked, out var epoch))
        {
            attributes["data-zenvavel-date-value"] = epoch.ToString(CultureInfo.InvariantCulture);
        }
        if (TryGregorianValue(picked, out var gregorian))
        {
            attributes["data-zenvavel-date-iso"] = gregorian;
        }

        // The formatted text, not the raw model, is what the input shows.
        var display_input = For is not null
            ? _generator.GenerateTextBox(ViewContext!, For.ModelExplorer, For.Name, display, null, attributes)
            : BuildPlainInput(display, attributes);

        // GenerateTextBox picks its own id and value, partly from ModelState, so both are set
        // again to match the label and show the Shamsi text.
        display_input.Attributes["id"] = DisplayInputId();
        display_input.Attributes["value"] = display;

        var wrap = new TagBuilder("div");
        wrap.AddCssClass("zenvavel-control-wrap zenvavel-date-wrap");

        var icon_holder = new TagBuilder("span");
        icon_holder.AddCssClass("zenvavel-control-icon");
        icon_holder.Attributes["aria-hidden"] = "true";
        var icon = new TagBuilder("i");
        icon.AddCssClass(Icon!.Trim());
        icon_holder.InnerHtml.AppendHtml(icon);

        wrap.InnerHtml.AppendHtml(icon_holder);
        wrap.InnerHtml.AppendHtml(display_input);

        // The clear button is kept out of the tab order with tabindex -1 and carries a Persian
        // aria-label; without it the client script is told the field is required.
        if (Clearable)
        {
            wrap.AddCssClass("is-clearable");
            var clear = new TagBuilder("button");
            clear.Attributes["type"] = "button";
            clear.Attributes["data-zenvavel-date-clear"] = string.Empty;
            clear.Attributes["aria-label"] = "پاک\u200Cکردن تاریخ";
            clear.Attributes["tabindex"] = "-1";
            clear.AddCssClass("zenvavel-date-clear");
            clear.InnerHtml.AppendHtml("<i class=\"ri-close-line\" aria-hidden=\"true\"></i>");
            wrap.InnerHtml.AppendHtml(clear);
        }

        return wrap;
    }

    TagBuilder BuildGregorianControl()
    {
        var classes = "form-control zenvavel-control zenvavel-control-with-icon";
        if (!string.IsNullOrWhiteSpace(Size))
        {
            classes += " form-control-" + Size.Trim();
        }

        var attributes = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["class"] = classes,
            ["type"] = WithTime ? "datetime-local" : "date",
            ["dir"] = "ltr",
            ["autocomplete"] = "off",
        };
        if (!string.IsNullOrWhiteSpace(Placeholder))
        {
            attributes["placeholder"] = Placeholder;
        }

        // Max uses the end of the day when time is on, so a max of day D becomes DT23:59 and a min
        // becomes DT00:00, keeping the whole last day selectable.
        AddGregorianBoundary(attributes, "min", Min, false);
        AddGregorianBoundary(attributes, "max", Max, true);
        if (For?.Metadata.IsRequired == true)
        {
            attributes["required"] = "required";
        }

        // Re-render a failed submission's raw value as typed (see the persian note above).
        var model = AttemptedValue() ?? (For is null ? Value : For.Model);
        // Anything that cannot be converted is passed through as typed when it is a string, and
        // otherwise becomes empty.
        var value = TryGregorianValue(model, out var native) ? native : model as string ?? string.Empty;
        var input = For is not null
            ? _generator.GenerateTextBox(ViewContext!, For.ModelExplorer, For.Name, value, null, attributes)
            : BuildPlainInput(value, attributes);
        // Reapplied for the same reason as in the Persian control, so the generator's own value
        // does not win.
        input.Attributes["value"] = value;

        var wrap = new TagBuilder("div");
        wrap.AddCssClass("zenvavel-control-wrap zenvavel-date-wrap");
        var icon_holder = new TagBuilder("span");
        icon_holder.AddCssClass("zenvavel-control-icon");
        icon_holder.Attributes["aria-hidden"] = "true";
        var icon = new TagBuilder("i");
        icon.AddCssClass(Icon!.Trim());
        icon_holder.InnerHtml.AppendHtml(icon);
        wrap.InnerHtml.AppendHtml(icon_holder);
        wrap.InnerHtml.AppendHtml(input);
        return wrap;
    }

    /// <summary>
    /// Every attribute value is turned into a string with the invariant culture and null becomes
    /// empty; name, id and value are written last, so they override anything in the dictionary.
    /// </summary>
    TagBuilder BuildPlainInput(string display, IDictionary<string, object?> attributes)
    {
        var input = new TagBuilder("input");
        input.TagRenderMode = TagRenderMode.SelfClosing;
        foreach (var (name, attrValue) in attributes)
        {
            input.Attributes[name] = attrValue as string ?? Convert.ToString(attrValue, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        input.Attributes[NameAttributeName] = Name;
        input.Attributes["id"] = TagBuilder.CreateSanitizedId(Name, "_");
        input.Attributes["value"] = display;
        return input;
    }

    /// <summary>The submitted value when MVC is re-rendering the page, or null.</summary>
    string? AttemptedValue()
    {
        // Plain fields have no ModelState key to look up.
        if (For is null)
        {
            return null;
        }

        // The full name includes any template prefix, which is the key under which model binding
        // stores entries.
        var full_name = ViewContext!.ViewData.TemplateInfo.GetFullHtmlFieldName(For.Name);
        return ViewContext.ViewData.ModelState.TryGetValue(full_name, out var entry) ? entry.AttemptedValue : null;
    }

    /// <summary>
    /// A DateTime is relabeled as local without shifting its clock time, whatever its original
    /// Kind; any type not listed renders as empty text.
    /// </summary>
    string Format(object? model) => model switch
    {
        DateOnly date => PersianDate.Format(date),
        DateTimeOffset date_time => PersianDate.Format(date_time, WithTime),
        DateTime date_time => PersianDate.Format(new DateTimeOffset(DateTime.SpecifyKind(date_time, DateTimeKind.Local)), WithTime),
        string text => FormatText(text),
        _ => string.Empty,
    };

    string FormatText(string text)
    {
        // A Gregorian round-trip (a resubmitted value) re-renders as Shamsi.
        if (WithTime && PersianDate.TryParseDateTime(text, out var date_time))
        {
            return PersianDate.Format(date_time, true);
        }

        if (PersianDate.TryParseDate(text, out var date_only))
        {
            return PersianDate.Format(date_only);
        }

        return text;
    }

    bool TryEpochMilliseconds(object? model, out long epoch)
    {
        epoch = 0;
        // Strings are parsed the same way as in FormatText before the switch, and a string that
        // does not parse falls to the default case.
        if (model is string text && WithTime && PersianDate.TryParseDateTime(text, out var parsed_date_time))
        {
            model = parsed_date_time;
        }
        else if (model is string date_text && PersianDate.TryParseDate(date_text, out var parsed_date))
        {
            model = parsed_date;
        }

        switch (model)
        {
            case DateOnly date_only:
                // A date means local midnight, using the offset in force on that day; at UTC+03:30
                // that midnight is 20:30 UTC on the previous day.
                epoch = new DateTimeOffset(date_only.ToDateTime(TimeOnly.MinValue), TimeZoneInfo.Local.GetUtcOffset(date_only.ToDateTime(TimeOnly.MinValue))).ToUnixTimeMilliseconds();
                return true;
            case DateTimeOffset date_time:
                epoch = date_time.ToUnixTimeMilliseconds();
                return true;
            case DateTime date_time:
                epoch = new DateTimeOffset(DateTime.SpecifyKind(date_time, DateTimeKind.Local)).ToUnixTimeMilliseconds();
                return true;
            default:
                return false;
        }
    }

    bool TryGregorianValue(object? model, out string value)
    {
        value = string.Empty;
        // Unparseable text returns false at once, so callers can fall back to the raw string.
        if (model is string text)
        {
            if (WithTime && PersianDate.TryParseDateTime(text, out var parsed_date_time))
            {
                model = parsed_date_time;
            }
            else if (PersianDate.TryParseDate(text, out var parsed_date))
            {
                model = parsed_date;
            }
            else
            {
                return false;
            }
        }

        switch (model)
        {
            case DateOnly date_only:
                // A date-only value given a time gets T00:00, the format datetime-local expects.
                value = date_only.ToString(WithTime ? "yyyy-MM-dd'T'00:00" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
                return true;
            case DateTimeOffset date_time:
                // A DateTimeOffset is shifted to server local time, while a DateTime below is
                // formatted as it stands.
                var local = date_time.ToLocalTime();
                value = local.ToString(WithTime ? "yyyy-MM-dd'T'HH:mm" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
                return true;
            case DateTime date_time:
                value = date_time.ToString(WithTime ? "yyyy-MM-dd'T'HH:mm" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Gives the Persian picker its boundaries as invariant yyyy-MM-dd text and leaves them out
    /// when parsing fails.
    /// </summary>
    static void AddBoundary(IDictionary<string, object?> attributes, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) && PersianDate.TryParseDate(value, out var date))
        {
            attributes[name] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Like AddBoundary, but for native min and max, adding a time of day when WithTime is set.
    /// </summary>
    void AddGregorianBoundary(IDictionary<string, object?> attributes, string name, string? value, bool endOfDay)
    {
        if (string.IsNullOrWhiteSpace(value) || !PersianDate.TryParseDate(value, out var date))
        {
            return;
        }

        attributes[name] = WithTime
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (endOfDay ? "T23:59" : "T00:00")
            : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The author's class value is appended after a single space through string formatting.
    /// </summary>
    static string Merge(string required, object? existing) => existing is null ? required : $"{required} {existing}";

    /// <summary>
    /// Uses the same prefixed field name as AttemptedValue, so the label, input id and ModelState
    /// key agree.
    /// </summary>
    string DisplayInputId() => TagBuilder.CreateSanitizedId(
        For is not null ? ViewContext!.ViewData.TemplateInfo.GetFullHtmlFieldName(For.Name) : Name,
        "_");

    string NormalizeCalendar()
    {
        // Trimming and lowercasing lets " Persian " through, while the error message shows the
        // value as written.
        var calendar = Calendar.Trim().ToLowerInvariant();
        if (calendar is not ("persian" or "gregorian"))
        {
            throw new InvalidOperationException($"Unsupported calendar '{Calendar}'. Use 'persian' or 'gregorian'.");
        }

        return calendar;
    }

    static void AppendRequiredMarker(TagBuilder label)
    {
        var marker = new TagBuilder("span");
        marker.AddCssClass("zenvavel-required-marker");
        // The asterisk is hidden from screen readers, so it only marks the field visually.
        marker.Attributes["aria-hidden"] = "true";
        marker.InnerHtml.Append("*");
        label.InnerHtml.AppendHtml(marker);
    }

    static void RemoveComponentAttributes(TagHelperOutput output)
    {
        // Includes value and size, which are bound properties, so neither appears on the wrapper
        // div.
        foreach (var attribute in new[] { ForAttributeName, NameAttributeName, "value", "size", "label", "icon", "placeholder", "hint", "required-marker", "with-time", "min", "max", "clearable", "start-view", "calendar" })
        {
            output.Attributes.RemoveAll(attribute);
        }
    }
}
