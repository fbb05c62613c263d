using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Validation;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// Validates and normalizes a form's field schema before it is persisted.
///
/// The schema arrives from the admin designer as JSON and ends up 1:1 in the generated
/// page — every value that becomes an HTML attribute or text node has to be checked here,
/// against the formatter registry and the sanitizer, not trusted blindly. For
/// <c>html</c> fields the content is sanitized in place so the stored schema is always
/// clean and the renderer can still emit it raw.
/// </summary>
public sealed partial class FormSchemaValidator
{
    /// <summary>More than this buries the person who filled the form; a page is for one purpose.</summary>
    public const int MaxFields = 80;

    private readonly RichContentSanitizer _sanitizer;
    private readonly IValueFormatRegistry _valueFormats;

    /// <summary>More than this inside one select / radio / checkbox group is unusable.</summary>
    private const int MaxOptions = 50;

    /// <summary>
    /// The most files one fileUpload field may take. The per-field setting can lower it but
    /// never exceed it.
    /// </summary>
    private const int MaxFilesPerField = 10;

    /// <summary>
    /// Hard ceiling on a single uploaded file across all field-level <c>fileUpload</c>,
    /// regardless of the configured per-field limit: 25 MiB. A higher per-field
    /// <c>MaxFileSizeBytes</c> is silently clamped down to this number.
    /// </summary>
    private const long AbsoluteMaxFieldFileSize = 25L * 1024 * 1024;

    private const int ContentMaxLength = 2000;

    private const int RichTextMaxLength = 20000;

    public FormSchemaValidator(RichContentSanitizer sanitizer, IValueFormatRegistry valueFormats)
    {
        _sanitizer = sanitizer;
        _valueFormats = valueFormats;
    }

    /// <summary>Deserializes <paramref name="fieldsJson"/> and runs <see cref="Normalize"/>.</summary>
    public Result<List<FormFieldSchema>> ParseAndNormalize(string fieldsJson)
    {
        List<FormFieldSchema>? fields;
        try
        {
            // A blank payload is an empty, valid schema. The JSON literal null deserializes to
            // null and is turned into an empty list below.
            fields = string.IsNullOrWhiteSpace(fieldsJson)
                ? []
                : JsonSerializer.Deserialize<List<FormFieldSchema>>(fieldsJson, FormsJsonContext.Default.ListFormFieldSchema);
        }
        catch (JsonException)
        {
            return Result.Failure<List<FormFieldSchema>>(new Error("form.fields_invalid", "ساختار JSON فیلدها معتبر نیست."));
        }

        return Normalize(fields ?? []);
    }

    public Result<List<FormFieldSchema>> Normalize(IReadOnlyList<FormFieldSchema> fields)
    {
        // A null list is a programming error and throws; an empty list succeeds with no fields.
        ArgumentNullException.ThrowIfNull(fields);

        if (fields.Count > MaxFields)
        {
            return Result.Failure<List<FormFieldSchema>>(
                new Error("form.too_many_fields", $"حداکثر {MaxFields} فیلد مجاز است."));
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each accepted field name to its normalized type. Lookups here ignore case, just as
        // the duplicate check does, so a reference that differs only in case still resolves. The
        // stored reference keeps the casing the designer typed.
        var earlier = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<FormFieldSchema>(fields.Count);

        foreach (FormFieldSchema field in fields)
        {
            string name = field.Name?.Trim() ?? string.Empty;
            // Names are checked after trimming, so surrounding spaces are allowed but dropped. A
            // null or blank name becomes empty and fails the pattern, which wants 1–64 characters
            // starting with an ASCII letter.
            if (!FieldNamePattern().IsMatch(name))
            {
                return Result.Failure<List<FormFieldSchema>>(new Error(
                    "form.field_name",
                    $"نام فیلد «{name}» معتبر نیست؛ باید با حرف انگلیسی شروع شود و فقط شامل حرف، عدد، خط تیره و زیرخط باشد."));
            }

            if (!names.Add(name))
            {
                return Result.Failure<List<FormFieldSchema>>(new Error("form.field_duplicate", $"نام فیلد «{name}» تکراری است."));
            }

            // Only a missing type defaults to text. A blank string trims to empty and must itself
            // be a listed type.
            string type = field.Type?.Trim() ?? FormFieldTypes.Text;
            if (!FormFieldTypes.All.Contains(type))
            {
                return Result.Failure<List<FormFieldSchema>>(new Error("form.field_type", $"نوع فیلد «{type}» پشتیبانی نمی‌شود."));
            }

            string? label = field.Label?.Trim();
            // Labels are cut to 200 characters. An empty or missing label falls back to the field
            // name, so error messages always have something to show.
            label = string.IsNullOrEmpty(label) ? name : label[..Math.Min(label.Length, 200)];

            // A display-only element carries no value; its text lives in field.Content, so
            // it is built separately from an input.
            Result<FormFieldSchema> built = FormFieldTypes.IsDisplayOnly(type)
                ? BuildDisplayField(field, name, label, type)
                : BuildInputField(field, name, label, type, earlier);
            // The first failing field ends the whole call. Nothing partial is returned, so either
            // the full schema saves or none of it does.
            if (built.IsFailure)
                return Result.Failure<List<FormFieldSchema>>(built.Error);

            FormFieldSchema normalized1 = built.Value;

            Result<FormFieldCondition?> condition = NormalizeCondition(field, label, earlier);
            if (condition.IsFailure)
                return Result.Failure<List<FormFieldSchema>>(condition.Error);

            normalized1.VisibleWhen = condition.Value;

            normalized.Add(normalized1);

            // Registered only AFTER the field and its condition check out: a condition,
            // ParentField or ConfirmFor may only reference a field that came before.
            earlier[name] = type;
        }

        return Result.Success(normalized);
    }

    /// <summary>
    /// A display-only element. The text lives in <see cref="FormFieldSchema.Content"/>;
    /// <c>heading</c>, <c>paragraph</c> and <c>html</c> need some, and <c>html</c> is
    /// sanitized. A heading carries its level, a spacer its height, a step its icon.
    /// </summary>
    private Result<FormFieldSchema> BuildDisplayField(
        FormFieldSchema field, string name, string label, string type)
    {
        // For html the text is cut to the rich-text limit before sanitizing and again after it,
        // since sanitizing can change the length.
        string? content = Truncate(field.Content, type == "html" ? RichTextMaxLength : ContentMaxLength);

        if ((type == FormFieldTypes.Heading || type == FormFieldTypes.Paragraph || type == "html") && string.IsNullOrEmpty(content))
        {
            return Result.Failure<FormFieldSchema>(new Error(
                "form.field_content", $"متن عنصر نمایشی «{label}» نمی‌تواند خالی باشد."));
        }

        if (type == "html")
        {
            content = Truncate(_sanitizer.Sanitize(content!), RichTextMaxLength);
            // The sanitizer can remove everything, for example a block made only of disallowed
            // tags. An empty result is a save error rather than an invisible element.
            if (string.IsNullOrEmpty(content))
            {
                return Result.Failure<FormFieldSchema>(new Error(
                    "form.field_content", $"محتوای بلوک «{label}» پس از پاک‌سازی چیزی باقی نگذاشت."));
            }
        }

        return Result.Success(new FormFieldSchema
        {
            Name  = name,
            Label = label,
            Type  = type,
            // A structural element spans a row of its own.
            Width  = type == FormFieldTypes.Divider || type == FormFieldTypes.Spacer || type == FormFieldTypes.Step
                ? 12
                : ClampWidth(field.Width),
            Content = type is FormFieldTypes.Divider or FormFieldTypes.Spacer ? null : content,
            Level   = type == FormFieldTypes.Heading ? Clamp(field.Level ?? 3, 2, 6) : null,
            Height  = type == FormFieldTypes.Spacer ? Clamp(field.Height ?? 24, 4, 320) : null,
            Icon    = type == FormFieldTypes.Step ? NormalizeIcon(field.Icon) : null,
        });
    }

    private Result<FormFieldSchema> BuildInputField(
        FormFieldSchema field,
        string name,
        string label,
        string type,
        IReadOnlyDictionary<string, string> earlier)
    {
        // Only the option kinds keep a list. Options are what make a field a select, radio or
        // checkbox group; a field that has none is not one.
        bool hasOptions = FormFieldTypes.HasOptions(type);
        // Options are trimmed, and blank entries or entries over 200 characters are dropped.
        // Duplicates are removed with a case-sensitive comparison. The 50-item cap runs last, so
        // removed entries never use up slots. For example, 60 entries with 15 blanks keep the
        // first 45 distinct ones.
        List<string> options = hasOptions
            ? field.Options
                .Select(option => option?.Trim() ?? string.Empty)
                .Where(option => option.Length is > 0 and <= 200)
                .Distinct(StringComparer.Ordinal)
                .Take(MaxOptions)
                .ToList()
            : [];

        // This check runs on the filtered list, so a group whose options were all blank or too
        // long is rejected too.
        if (hasOptions && options.Count == 0)
        {
            return Result.Failure<FormFieldSchema>(new Error(
                "form.field_options", $"فیلد «{name}» باید حداقل یک گزینه داشته باشد."));
        }

        // The sub-checks run in a fixed order: range, confirm target, validation code, parent
        // field. Only the first error is reported.
        Result<(string? Min, string? Max)> range = NormalizeRange(field, label, type);
        if (range.IsFailure)
            return Result.Failure<FormFieldSchema>(range.Error);

        Result<string?> confirmFor = NormalizeConfirmTarget(field, label, type, earlier);
        if (confirmFor.IsFailure)
            return Result.Failure<FormFieldSchema>(confirmFor.Error);

        Result<string?> validation = NormalizeValidation(field, label, type);
        if (validation.IsFailure)
            return Result.Failure<FormFieldSchema>(validation.Error);

        // city's list is the cities of ONE province; ParentField names the province-typed
        // FIELD whose value narrows it. A dangling reference must be a save error rather
        // than a field that quietly matches nothing.
        Result<string?> parentField = NormalizeParentField(field, label, type, earlier);
        if (parentField.IsFailure)
            return Result.Failure<FormFieldSchema>(parentField.Error);

        return Result.Success(new FormFieldSchema
        {
            Name = name,
            Label = label,
            Type = type,
            Required = field.Required,
            Placeholder = FormFieldTypes.AcceptsPlaceholder(type)
                ? Truncate(field.Placeholder, 200)
                : null,
            Options = options,
            MaxLength = FormFieldTypes.AcceptsMaxLength(type) && field.MaxLength is > 0 and <= 10000
                ? field.MaxLength
                : null,
            // The hidden input spans the whole row — it is invisible, so a half-width slot
            // would only leave a gap beside it.
            Width = type == FormFieldTypes.Hidden ? 12 : ClampWidth(field.Width),
            HelpText = Truncate(field.HelpText, 500),
            DefaultValue = NormalizeDefault(field, type, options),
            Min = range.Value.Min,
            Max = range.Value.Max,
            Increment = NormalizeIncrement(field, type),
            Rows = type == FormFieldTypes.TextArea ? Clamp(field.Rows ?? 4, 2, 20) : null,
            ConfirmFor = confirmFor.Value,
            Validation = validation.Value,
            Icon = NormalizeIcon(field.Icon),
            Autocomplete = field.Autocomplete is { } autocomplete && AllowedAutocomplete.Contains(autocomplete.Trim())
                ? autocomplete.Trim()
                : null,
            // Only multi-value fields keep a selection count; every other type keeps it
            // forced off. Option groups are capped by what is on offer, the rest by the
            // per-field file ceiling.
            MaxSelections = FormFieldTypes.IsMultiValue(type) && field.MaxSelections is > 0
                ? (hasOptions ? Math.Min(field.MaxSelections.Value, options.Count) : Clamp(field.MaxSelections.Value, 1, MaxFilesPerField))
                : null,
            Accept = type == FormFieldTypes.File
                ? field.Accept
                    .Select(kind => kind?.Trim() ?? string.Empty)
                    .Where(FormFieldTypes.UploadKinds.Contains)
                    .Distinct(StringComparer.Ordinal)
                    .ToList()
                : [],
            // Unset (or not a file upload) stays null; an explicit limit is honoured but may
            // not EXCEED the per-field hard ceiling.
            MaxFileSizeBytes = type == FormFieldTypes.File && field.MaxFileSizeBytes is > 0
                ? Math.Min(field.MaxFileSizeBytes.Value, AbsoluteMaxFieldFileSize)
                : null,
            ParentField = parentField.Value,
        });
    }

    /// <summary>
    /// A <c>city</c> field's <see cref="FormFieldSchema.ParentField"/>: it must name an earlier
    /// <c>province</c>-typed field. Left unset, it is filled in when exactly one such field
    /// exists and rejected otherwise.
    /// </summary>
    private static Result<string?> NormalizeParentField(
        FormFieldSchema field, string label, string type, IReadOnlyDictionary<string, string> earlier)
    {
        if (type != FormFieldTypes.City)
            return Result.Success<string?>(null);

        string? parent = field.ParentField?.Trim();
        if (string.IsNullOrEmpty(parent))
        {
            // Unambiguous only when exactly one province field exists: then there is one
            // reading that cannot be wrong.
            List<string> provinces = earlier.Where(entry => entry.Value == FormFieldTypes.Province).Select(entry => entry.Key).ToList();
            // No province field and two or more province fields both fail, because an unset parent
            // has no single reading in either case.
            return provinces.Count == 1
                ? Result.Success<string?>(provinces[0])
                : Result.Failure<string?>(new Error(
                    "form.field_parent", $"برای «{label}» باید مشخص کنید کدام فیلد استان را محدود می‌کند."));
        }

        // An explicit parent must already be registered and be province-typed. A later field, a
        // non-province field or an unknown name all give the same error.
        return earlier.TryGetValue(parent, out string? parentType) && parentType == FormFieldTypes.Province
            ? Result.Success<string?>(parent)
            : Result.Failure<string?>(new Error(
                "form.field_parent", $"«{label}» باید به یک فیلد استان که پیش از آن آمده اشاره کند."));
    }

    /// <summary>
    /// A <c>passwordConfirm</c> field's <see cref="FormFieldSchema.ConfirmFor"/>: the name of
    /// an earlier <c>password</c> field. With exactly one earlier password field an unset
    /// target has an unambiguous reading and is filled in; otherwise it is rejected.
    /// </summary>
    private static Result<string?> NormalizeConfirmTarget(
        FormFieldSchema field, string label, string type, IReadOnlyDictionary<string, string> earlier)
    {
        if (type != FormFieldTypes.PasswordConfirm)
            return Result.Success<string?>(null);

        string? target = field.ConfirmFor?.Trim();
        if (string.IsNullOrEmpty(target))
        {
            List<string> passwords = earlier.Where(entry => entry.Value == FormFieldTypes.Password).Select(entry => entry.Key).ToList();
            return passwords.Count == 1
                ? Result.Success<string?>(passwords[0])
                : Result.Failure<string?>(new Error(
                    "form.field_confirm", $"برای «{label}» باید مشخص کنید کدام فیلد گذرواژه را تکرار می‌کند."));
        }

        // Same rule as for city parents: the target must be an earlier field of the password type.
        return earlier.TryGetValue(target, out string? targetType) && targetType == FormFieldTypes.Password
            ? Result.Success<string?>(target)
            : Result.Failure<string?>(new Error(
                "form.field_confirm", $"«{label}» باید به یک فیلد گذرواژه که پیش از آن آمده اشاره کند."));
    }

    /// <summary>
    /// A field's server-side validation: a <see cref="IValueFormatRegistry"/> code. Unknown
    /// codes are refused at save. Kinds without a value to check carry no rule at all.
    /// </summary>
    private Result<string?> NormalizeValidation(FormFieldSchema field, string label, string type)
    {
        string? code = field.Validation?.Trim();

        // An empty code is accepted for every type, before the type is even looked at.
        if (string.IsNullOrEmpty(code))
            return Result.Success<string?>(null);

        // A code on a kind without a checkable value is dropped without being looked up, so an
        // unknown code there does not fail the save.
        if (!FormFieldTypes.AcceptsValidation(type))
            return Result.Success<string?>(null);

        // Only codes the registry resolves are stored; the stored code is trimmed but otherwise as
        // typed.
        if (_valueFormats.Find(code) is null)
            return Result.Failure<string?>(new Error(
                "form.field_validation", $"قاعدهٔ اعتبارسنجی «{code}» برای فیلد «{label}» شناخته نشد."));

        return Result.Success<string?>(code);
    }

    /// <summary>
    /// A field's show-only condition: no target field means unconditional. The target
    /// must already be declared EARLIER in the schema, so a condition naming a field that
    /// comes later, or one missing entirely, cannot be saved. The operator is checked
    /// against the known operators so a dangling string can never reach the renderer.
    /// </summary>
    private static Result<FormFieldCondition?> NormalizeCondition(
        FormFieldSchema field, string label, IReadOnlyDictionary<string, string> earlier)
    {
        FormFieldCondition? condition = field.VisibleWhen;
        if (condition is null || string.IsNullOrWhiteSpace(condition.Field))
            return Result.Success<FormFieldCondition?>(null);

        string target = condition.Field.Trim();
        // A condition with a missing or blank target field is dropped above as unconditional. A
        // non-blank target must resolve among earlier fields.
        if (!earlier.TryGetValue(target, out string? targetType))
        {
            return Result.Failure<FormFieldCondition?>(new Error(
                "form.field_condition", $"شرط نمایش «{label}» به فیلدی اشاره می‌کند که پیش از آن وجود ندارد."));
        }

        // A display-only element is never a condition target: it carries no value, so
        // the comparison could never match and the dependent field would stay hidden
        // with no way for the designer to say why.
        if (FormFieldTypes.IsDisplayOnly(targetType))
        {
            return Result.Failure<FormFieldCondition?>(new Error(
                "form.field_condition", $"شرط نمایش «{label}» نمی‌تواند به یک عنصر نمایشی وابسته باشد؛ آن عنصر مقداری ندارد."));
        }

        // A missing operator means equals. A whitespace-only operator trims to empty and fails the
        // check below.
        string comparison = condition.Operator?.Trim() ?? "equals";
        if (!ComparisonOperators.All.Contains(comparison))
        {
            return Result.Failure<FormFieldCondition?>(new Error(
                "form.field_condition", $"عملگر شرط «{label}» پشتیبانی نمی‌شود."));
        }

        return Result.Success<FormFieldCondition?>(new FormFieldCondition
        {
            Field    = target,
            Operator = comparison,
            // Operators that take no value never persist one.
            Value    = ComparisonOperators.NeedsValue(comparison) ? Truncate(condition.Value, 200) : null,
        });
    }

    private static Result<(string? Min, string? Max)> NormalizeRange(FormFieldSchema field, string label, string type)
    {
        if (!FormFieldTypes.HasRange(type))
            return Result.Success<(string?, string?)>((null, null));

        bool reversed;
        string? lowest, highest;
        switch (type)
        {
            case FormFieldTypes.Date:
                reversed = NormalizeDateRange(field, out lowest, out highest);
                break;
            case FormFieldTypes.Time:
                reversed = NormalizeTimeRange(field, out lowest, out highest);
                break;
            case FormFieldTypes.Rating:
                // A rating always runs from 1; only its top is configurable, within bounds.
                lowest = "1";
                // Only the top of the rating is read, as an integer with Persian/Arabic digits
                // folded to ASCII. Unparseable means 5, and the value is clamped to 2..10. For
                // example, "50" gives "10" and "1" gives "2".
                highest = Clamp(ParseInt(field.Max) ?? 5, 2, MaxFilesPerField).ToString(System.Globalization.CultureInfo.InvariantCulture);
                reversed = false;
                break;
            case FormFieldTypes.Range:
                reversed = NormalizeNumberRange(field, out lowest, out highest);
                // A slider always needs both ends.
                lowest ??= "0";
                highest ??= "100";
                break;
            default:
                reversed = NormalizeNumberRange(field, out lowest, out highest);
                break;
        }

        return reversed
            ? Result.Failure<(string? Min, string? Max)>(new Error("form.field_range", $"در فیلد «{label}» کمینه نمی‌تواند بزرگ‌تر از بیشینه باشد."))
            : Result.Success<(string? Min, string? Max)>((lowest, highest));
    }

    /// <summary>Canonicalizes a number pair invariant-culture; true when min &gt; max.</summary>
    private static bool NormalizeNumberRange(FormFieldSchema field, out string? min, out string? max)
    {
        bool hasMin = TryParseNumber(field.Min, out double lowest);
        bool hasMax = TryParseNumber(field.Max, out double highest);
        // Output is the invariant round-trip of the parsed double. NumberStyles.Any accepts
        // thousands separators and exponents, so "1,000" and "1e3" are both stored as "1000".
        // Unparseable edges become null.
        min = hasMin ? lowest.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        max = hasMax ? highest.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        return hasMin && hasMax && lowest > highest;
    }

    /// <summary>
    /// Canonicalizes unparseable edges to null ("no restriction") and reports whether both
    /// survived in reversed order.
    /// </summary>
    private static bool NormalizeDateRange(FormFieldSchema field, out string? min, out string? max)
    {
        bool hasMin = TryParseDate(field.Min, out DateOnly lowest);
        bool hasMax = TryParseDate(field.Max, out DateOnly highest);
        // Invariant ISO form.
        min = hasMin ? lowest.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
        max = hasMax ? highest.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
        return hasMin && hasMax && lowest > highest;
    }

    private static bool NormalizeTimeRange(FormFieldSchema field, out string? min, out string? max)
    {
        bool hasMin = TryParseTime(field.Min, out TimeOnly lowest);
        bool hasMax = TryParseTime(field.Max, out TimeOnly highest);
        // Seconds are dropped from the stored text, for example "09:30:45" becomes "09:30". The
        // reversal check still compares the full parsed times.
        min = hasMin ? lowest.ToString("HH\\:mm", System.Globalization.CultureInfo.InvariantCulture) : null;
        max = hasMax ? highest.ToString("HH\\:mm", System.Globalization.CultureInfo.InvariantCulture) : null;
        return hasMin && hasMax && lowest > highest;
    }

    /// <summary>Positive step; an unusable value drops the override rather than failing the save.</summary>
    private static double? NormalizeIncrement(FormFieldSchema field, string type) =>
        type is FormFieldTypes.Number or FormFieldTypes.Range && field.Increment is > 0 and <= 1_000_000
            ? field.Increment
            : null;

    private static bool TryParseNumber(string? value, out double parsed) =>
        double.TryParse(
            PersianDate.ToAsciiDigits(value ?? string.Empty).Trim(),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out parsed);

    private static int? ParseInt(string? value) =>
        int.TryParse(
            PersianDate.ToAsciiDigits(value ?? string.Empty).Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out int parsed)
            ? parsed
            : null;

    private static bool TryParseDate(string? value, out DateOnly parsed) => PersianDate.TryParseDate(value, out parsed);

    public static bool TryParseTime(string? value, out TimeOnly parsed)
    {
        parsed = default;
        // Persian/Arabic digits are folded to ASCII; the parse itself stays invariant.
        string raw = PersianDate.ToAsciiDigits(value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return false;
        // Tried in order; "9:05" fails HH:mm and matches H:mm. Anything with a date, an AM/PM
        // marker or fractional seconds fails.
        return TimeOnly.TryParseExact(raw, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)
            || TimeOnly.TryParseExact(raw, "H:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)
            || TimeOnly.TryParseExact(raw, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed);
    }

    /// <summary>
    /// A default value is only meaningful if it is valid for the field: a stray default on
    /// a password or an unlisted select option would be both useless and a surprise.
    /// </summary>
    private static string? NormalizeDefault(FormFieldSchema field, string type, List<string> options)
    {
        // The default is trimmed and cut to 500 characters before any type rule applies; blank
        // means no default.
        string? value = Truncate(field.DefaultValue, 500);
        if (value is null)
            return null;

        return type switch
        {
            // A prefilled security credential is never a meaningful "default".
            FormFieldTypes.Password or FormFieldTypes.PasswordConfirm => null,
            // An upload cannot be preselected, and a city's list depends on the chosen
            // province, so neither carries a default.
            FormFieldTypes.File or FormFieldTypes.City => null,
            FormFieldTypes.Select or FormFieldTypes.Radio => options.Contains(value, StringComparer.Ordinal) ? value : null,
            FormFieldTypes.CheckboxGroup => NormalizeMultiDefault(value, options),
            FormFieldTypes.Checkbox => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ? "true" : null,
            _ => value,
        };
    }

    /// <summary>
    /// Multi defaults keep only the options still on offer, without duplicates; nothing
    /// left means no default.
    /// </summary>
    private static string? NormalizeMultiDefault(string value, List<string> options)
    {
        // The default is split with the same helper that joins it below, so the stored form
        // round-trips. For example, options a,b and a default of b,x,b store just b.
        List<string> chosen = FormFieldValues.Split(value)
            .Where(option => options.Contains(option, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return chosen.Count == 0 ? null : FormFieldValues.Join(chosen);
    }

    /// <summary>
    /// Keeps only a well-formed icon name matching <see cref="IconPattern"/>; anything else
    /// is dropped.
    /// </summary>
    private static string? NormalizeIcon(string? icon)
    {
        string? value = icon?.Trim();
        // A name that fails the pattern is dropped rather than rejected, so a bad icon never
        // blocks saving.
        return !string.IsNullOrEmpty(value) && IconPattern().IsMatch(value) ? value : null;
    }

    /// <summary>
    /// Tolerant read for the designer: a stored schema that does not parse never fails the form,
    /// it just opens with no fields.
    /// </summary>
    public static List<FormFieldSchema> Deserialize(string? fieldsJson)
    {
        if (string.IsNullOrWhiteSpace(fieldsJson))
            return [];

        try
        {
            // Returns an empty list for the JSON literal null as well as for malformed input.
            return JsonSerializer.Deserialize<List<FormFieldSchema>>(fieldsJson, FormsJsonContext.Default.ListFormFieldSchema) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static string Serialize(List<FormFieldSchema> fields) =>
        JsonSerializer.Serialize(fields, FormsJsonContext.Default.ListFormFieldSchema);

    /// <summary>
    /// Any width outside 1..12, including the default 0, becomes full width.
    /// </summary>
    private static int ClampWidth(int width) => width is >= 1 and <= 12
        ? width
        : 12;

    /// <summary>
    /// Assumes min &lt;= max. For example, Clamp(1, 2, 10) gives 2 and Clamp(50, 2, 10) gives 10.
    /// </summary>
    private static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);

    private static string? Truncate(string? value, int max)
    {
        string? trimmed = value?.Trim();
        // Trims before cutting, so whitespace-only input is null and the limit counts trimmed
        // characters. For example, "  abc  " with max 2 gives "ab".
        return string.IsNullOrEmpty(trimmed) ? null : trimmed[..Math.Min(trimmed.Length, max)];
    }

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex FieldNamePattern();

    /// <summary>Icon name: 1–4 space-separated lower-case tokens, each starting with a letter and allowing digits and dashes.</summary>
    [GeneratedRegex("^[a-z][a-z0-9-]{0,31}( [a-z][a-z0-9-]{0,31}){0,3}$", RegexOptions.CultureInvariant)]
    private static partial Regex IconPattern();

    /// <summary>
    /// HTML <c>autocomplete</c> tokens a form field may carry; anything outside this set is
    /// dropped.
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedAutocomplete = new HashSet<string>(StringComparer.Ordinal)
    {
        "off", "on",
        "name", "given-name", "family-name", "nickname", "username",
        "email", "tel", "tel-national", "organization",
        "street-address", "address-level1", "address-level2", "postal-code", "country-name",
        "bday", "url",
        "new-password", "current-password", "one-time-code",
    };
}
