using Zenvavel.Framework.Core.Validation;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// Binds and validates posted form values against a schema.
/// </summary>
public sealed class FormValueBinder(IValueFormatRegistry valueFormats)
{
    /// <summary>The largest value, in characters, a single field may carry when the field sets no limit of its own.</summary>
    public const int MaxValueLength = 10_000;

    /// <summary>
    /// Binds a submission against its schema.
    /// </summary>
    /// <param name="fields">The enabled fields, in display order.</param>
    /// <param name="posted">The values posted for those fields, keyed by field name.</param>
    public FormBindResult Bind(
        IReadOnlyList<FormFieldSchema> fields,
        IReadOnlyDictionary<string, string> posted) =>
        Bind(fields, FormPostedValues.From(posted));

    /// <summary>
    /// Binds a submission that may carry more than one value for a field, which is how checkbox and multiple-select
    /// values arrive once a form has been through ASP.NET Core's model binding.
    /// </summary>
    public FormBindResult Bind(IReadOnlyList<FormFieldSchema> fields, FormPostedValues posted)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(posted);

        // Field names are compared ordinally, so a posted key differing only in case does not bind
        // to the field.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        var hidden = new HashSet<string>(StringComparer.Ordinal);

        // Fields are taken strictly in the given order: a conditional rule can only see values and
        // hidden state of fields listed before it, so a rule pointing at a later field sees no
        // value yet.
        foreach (var field in fields)
        {
            // Display-only fields bind no value, but their hidden state is still recorded so a
            // field whose rule points at one is hidden along with it.
            if (FormFieldTypes.IsDisplayOnly(field.Type))
            {
                if (!IsVisible(field, values, hidden))
                {
                    hidden.Add(field.Name);
                }
                continue;
            }

            // A hidden field is neither validated nor given a value, so a required field behind a
            // false rule never produces an error.
            if (!IsVisible(field, values, hidden))
            {
                hidden.Add(field.Name);
                continue;
            }

            BindOne(field, posted, values, errors);
        }

        return new FormBindResult(values, errors, hidden);
    }

    private void BindOne(
        FormFieldSchema field,
        FormPostedValues posted,
        Dictionary<string, string> values,
        Dictionary<string, string> errors)
    {
        // A file slot carries references to uploaded files, one per slot, so it is handled apart from the single
        // textual value every other field produces.
        if (field.Type == "file")
        {
            BindUploads(field, posted, values, errors);
            return;
        }

        // Checkboxes and multiple selects carry any number of selections. Each one is checked against the options the
        // schema declares, so a crafted submission cannot claim a value the form never offered.
        if (FormFieldTypes.IsMultiValue(field.Type))
        {
            BindMultiple(field, posted, values, errors);
            return;
        }

        // Only the first posted value is read for single-value fields; extra values under the same
        // name are ignored.
        var value = posted.First(field.Name).Trim();

        // An agreement checkbox is a flag, not free text, so it never goes through length checks.
        if (field.Type == "checkbox")
        {
            // Any non-empty posted value counts as checked, whatever its text.
            values[field.Name] = string.IsNullOrEmpty(value) ? "false" : "true";
            if (field.Required && values[field.Name] != "true")
            {
                errors[field.Name] = $"«{field.Label}» الزامی است.";
            }
            return;
        }

        // A named rule normalizes the value before anything else looks at it, so the stored form is the canonical one.
        if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(field.Validation))
        {
            // Normalization runs before the emptiness check, so a value the rule normalizes to
            // empty is treated as missing and hits the required check.
            value = valueFormats.Normalize(field.Validation, value);
        }

        if (string.IsNullOrEmpty(value))
        {
            if (field.Required)
            {
                errors[field.Name] = $"«{field.Label}» الزامی است.";
            }
            // An empty optional field is stored as an empty string rather than left out, so it
            // stays distinct from a hidden field.
            values[field.Name] = string.Empty;
            return;
        }

        // The limit applies to the normalized value; with no field limit, 10,001 characters fails
        // and 10,000 passes.
        if (value.Length > (field.MaxLength ?? MaxValueLength))
        {
            errors[field.Name] = $"«{field.Label}» بیش از حد طولانی است.";
            return;
        }

        // Values bound earlier are passed in so a confirmation field can compare against the field
        // it repeats.
        var error = Validate(field, value, values);
        if (error is not null)
        {
            errors[field.Name] = error;
            return;
        }

        // A web address typed without its scheme is stored with the scheme it was validated with.
        if (field.Type == "url" && !value.Contains("://", StringComparison.Ordinal))
        {
            value = $"https://{value}";
        }

        // A value with an error is never written to the result, so downstream code sees only
        // values that passed.
        values[field.Name] = value;
    }

    /// <summary>
    /// Binds a checkbox or multiple-select field, keeping only submitted options the schema actually offers and, once
    /// the definition sets a ceiling, no more of them. The options join into a single stored string.
    /// </summary>
    private static void BindMultiple(
        FormFieldSchema field,
        FormPostedValues posted,
        Dictionary<string, string> values,
        Dictionary<string, string> errors)
    {
        var submitted = posted.All(field.Name)
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The options check runs before the empty check, so one unknown option rejects the whole
        // field even if the rest are valid.
        if (submitted.Any(value => !field.Options.Contains(value, StringComparer.Ordinal)))
        {
            errors[field.Name] = $"مقدار «{field.Label}» معتبر نیست.";
            return;
        }

        if (submitted.Count == 0)
        {
            values[field.Name] = FormFieldValues.Join([]);
            if (field.Required)
            {
                errors[field.Name] = $"«{field.Label}» الزامی است.";
            }
            return;
        }

        // Selections are counted after trimming and removing duplicates, so posting the same
        // option twice counts once.
        if (field.MaxSelections is { } maximum && submitted.Count > maximum)
        {
            errors[field.Name] = $"در «{field.Label}» حداکثر {maximum.ToString("0", System.Globalization.CultureInfo.InvariantCulture).ToPersianDigits()} گزینه می‌توانید انتخاب کنید.";
            return;
        }

        values[field.Name] = FormFieldValues.Join(submitted);
    }

    private static void BindUploads(
        FormFieldSchema field,
        FormPostedValues posted,
        Dictionary<string, string> values,
        Dictionary<string, string> errors)
    {
        // References are de-duplicated case-insensitively, since the same identifier may arrive in
        // upper or lower case.
        var references = posted.All(field.Name)
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every reference must parse as a Guid; one bad entry rejects all of them.
        if (references.Any(value => !Guid.TryParse(value, out _)))
        {
            errors[field.Name] = $"فایل‌های «{field.Label}» معتبر نیستند.";
            return;
        }

        if (references.Count == 0)
        {
            values[field.Name] = FormFieldValues.Join([]);
            if (field.Required)
            {
                errors[field.Name] = $"بارگذاری «{field.Label}» الزامی است.";
            }
            return;
        }

        // Without a set ceiling a file field accepts one upload; a ceiling of 3 allows up to three
        // distinct references.
        var ceiling = field.MaxSelections ?? 1;
        if (references.Count > ceiling)
        {
            errors[field.Name] = $"در «{field.Label}» حداکثر {ceiling.ToString("0", System.Globalization.CultureInfo.InvariantCulture).ToPersianDigits()} فایل می‌توانید بارگذاری کنید.";
            return;
        }

        values[field.Name] = FormFieldValues.Join(references);
    }

    /// <summary>
    /// Whether a field is on the page, given the conditional rule on it (if any) and the values bound so far.
    /// A field that depends on a hidden field is itself hidden, so chains of rules resolve in order.
    /// </summary>
    private static bool IsVisible(FormFieldSchema field, IReadOnlyDictionary<string, string> values, IReadOnlySet<string> hidden)
    {
        var rule = field.VisibleWhen;
        if (rule is null || string.IsNullOrEmpty(rule.Field))
        {
            return true;
        }

        // A rule on a hidden field hides this one too, whatever the hidden field's value would
        // have matched.
        if (hidden.Contains(rule.Field))
        {
            return false;
        }

        // A field the rule names that has no bound value (not yet bound, or rejected by
        // validation) is compared as null.
        var actual = values.GetValueOrDefault(rule.Field);
        return ValueComparison.Matches(rule.Operator, actual, rule.Value);
    }

    private string? Validate(FormFieldSchema field, string value, IReadOnlyDictionary<string, string> values)
    {
        if (!string.IsNullOrEmpty(field.Validation))
        {
            // A failed named rule returns at once, so the type-specific check below runs only on
            // values the rule accepts.
            var formatError = valueFormats.Validate(field.Validation, value, field.Label);
            if (formatError is not null)
            {
                return formatError;
            }
        }

        return field.Type switch
        {
            "email" => value.Contains('@', StringComparison.Ordinal) && value.Length <= 256 && !value.Contains(' ', StringComparison.Ordinal)
                ? null
                : $"مقدار «{field.Label}» معتبر نیست.",
            "url" => ValidateUrl(field, value),
            "range" or "number" or "rating" => ValidateNumber(field, value),
            "date" => ValidateDate(field, value),
            "time" => ValidateTime(field, value),
            "passwordConfirm" => ValidateConfirm(field, value, values),
            "radio" or "select" => field.Options.Contains(value, StringComparer.Ordinal) ? null : $"مقدار «{field.Label}» معتبر نیست.",
            _ => null,
        };
    }

    /// <summary>
    /// Accepts an absolute web address, with or without the scheme typed. A bare host is how people actually write a
    /// site's address, and the scheme can always be added for them, so that is assumed rather than rejected.
    /// </summary>
    private static string? ValidateUrl(FormFieldSchema field, string value)
    {
        var withScheme = value.Contains("://", StringComparison.Ordinal) ? value : $"https://{value}";

        return Uri.TryCreate(withScheme, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? null
            : $"مقدار «{field.Label}» یک نشانی اینترنتی معتبر نیست.";
    }

    /// <summary>
    /// A confirmation field must repeat the value of the field it names. Comparison is exact: no trimming or case
    /// folding happens here, so a password typed with different spacing is correctly rejected as a mismatch.
    /// </summary>
    private static string? ValidateConfirm(FormFieldSchema field, string value, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(field.ConfirmFor))
        {
            return null;
        }

        // If the named field is absent from the bound values, because it comes later, is hidden or
        // failed, no mismatch is reported.
        if (!values.TryGetValue(field.ConfirmFor, out var peer))
        {
            return null;
        }

        return string.Equals(peer, value, StringComparison.Ordinal) ? null : $"«{field.Label}» با گذرواژه یکسان نیست.";
    }

    private static string? ValidateNumber(FormFieldSchema field, string value)
    {
        // NumberStyles.Any with the invariant culture accepts forms such as "1,000" or "1e3", and
        // only a dot is taken as the decimal separator.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
        {
            return $"مقدار «{field.Label}» باید یک عدد باشد.";
        }

        // A Min or Max that does not parse is ignored, so a malformed bound imposes no limit.
        if (double.TryParse(field.Min, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var min) && number < min)
        {
            return $"«{field.Label}» نمی‌تواند کمتر از {field.Min} باشد.";
        }

        if (double.TryParse(field.Max, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var max) && number > max)
        {
            return $"«{field.Label}» نمی‌تواند بیشتر از {field.Max} باشد.";
        }

        return null;
    }

    private static string? ValidateDate(FormFieldSchema field, string value)
    {
        if (!PersianDate.TryParseDate(value, out var date))
        {
            return $"مقدار «{field.Label}» یک تاریخ معتبر نیست.";
        }

        // As with numbers, an unparseable Min or Max date sets no bound.
        if (PersianDate.TryParseDate(field.Min, out var min) && date < min)
        {
            return $"«{field.Label}» نمی‌تواند پیش از {PersianDate.Format(min)} باشد.";
        }

        if (PersianDate.TryParseDate(field.Max, out var max) && date > max)
        {
            return $"«{field.Label}» نمی‌تواند پس از {PersianDate.Format(max)} باشد.";
        }

        return null;
    }

    private static string? ValidateTime(FormFieldSchema field, string value)
    {
        if (!FormSchemaValidator.TryParseTime(value, out var time))
        {
            return $"مقدار «{field.Label}» یک ساعت معتبر نیست.";
        }

        if (FormSchemaValidator.TryParseTime(field.Min, out var min) && time < min)
        {
            // The bound is shown as written in the schema, only with its digits converted to
            // Persian.
            return $"«{field.Label}» نمی‌تواند پیش از {field.Min.ToPersianDigits()} باشد.";
        }

        if (FormSchemaValidator.TryParseTime(field.Max, out var max) && time > max)
        {
            return $"«{field.Label}» نمی‌تواند پس از {field.Max.ToPersianDigits()} باشد.";
        }

        return null;
    }
}
