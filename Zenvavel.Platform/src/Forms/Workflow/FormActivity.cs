/*
 * Shows a form-builder form to a visitor as a suspendable workflow step and, once the answers pass
 * checks, writes them into run variables and continues. The first pass has no input, so it
 * suspends the run with a JSON view of the fields. A later pass with input does one of three
 * things: it leaves by the back port, suspends again with the same view plus per-field errors, or
 * stores the bound answers under a prefix and continues on "out". ReadPosted turns the posted JSON
 * into text lists for the binder. BuildViewAsync and ResolveValue build the suspension payload,
 * filling each field from posted values, run variables or the field default.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;
using Zenvavel.Platform.Features.Forms.Services;

namespace Zenvavel.Platform.Features.Forms.Workflow;

/// <summary>
/// شاخهٔ «فرم» — یک فرم از فرم‌ساز را نشان می‌دهد، پاسخ‌ها را در متغیرهای اجرا می‌نویسد و وقتی فرم تکمیل شد
/// ادامه می‌دهد.
/// </summary>
public sealed class FormActivity : WorkflowActivity<FormSettings>
{
    /// <summary>
    /// پورت بازگشت به فرم.
    /// </summary>
    public const string BackPort = "back";

    private readonly PlatformDbContext db;
    private readonly FormValueBinder binder;
    private readonly FormLookupValidator lookups;
    private readonly FormRegionService regions;
    private readonly FormUploadService uploads;
    private readonly FormSubmissionService submissions;

    public FormActivity(
        PlatformDbContext db,
        FormValueBinder binder,
        FormLookupValidator lookups,
        FormRegionService regions,
        FormUploadService uploads,
        FormSubmissionService submissions)
    {
        this.db = db;
        this.binder = binder;
        this.lookups = lookups;
        this.regions = regions;
        this.uploads = uploads;
        this.submissions = submissions;
    }

    /// <inheritdoc />
    protected override async ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context, FormSettings settings, CancellationToken cancellationToken)
    {
        // The form is loaded read-only and must be enabled. A form that is switched off after the
        // workflow was built faults this step instead of rendering.
        var form = await db.Set<FormDefinition>().AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == settings.FormId && item.IsEnabled, cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return WorkflowStepResult.Fault("form.missing", "فرم این مرحله دیگر در دسترس نیست.");
        }

        // The schema is parsed again on every pass, so edits to the form's fields take effect the
        // next time the step runs.
        var fields = FormSchemaValidator.Deserialize(form.FieldsJson);
        // This check runs before the input is examined, so the step faults both on first display
        // and on submit.
        if (!settings.StoreSubmission)
        {
            // فرم تکمیل‌شده که قرار نیست در صندوق ذخیره شود، نمی‌تواند فیلد فایل داشته باشد وگرنه فایل در اجرا گم می‌شود.
            if (fields.Any(field => field.Type == "file"))
            {
                return WorkflowStepResult.Fault(
                    "form.uploads_need_inbox",
                    "این فرم فیلد بارگذاری فایل دارد؛ گزینهٔ «ثبت در صندوق ورودی فرم‌ها» را روشن کنید.");
            }
        }

        // With no input the step is being entered, not answered. The view gets no values or
        // errors, so every field shows its prefill or default.
        if (context.Input is null)
        {
            return context.SuspendWith(
                "form",
                await BuildViewAsync(settings, form, fields, context, null, null, cancellationToken).ConfigureAwait(false));
        }

        // دکمهٔ بازگشت: اجرا از پورت بازگشت ادامه می‌یابد.
        if (string.Equals(context.InputValue("__action"), BackPort, StringComparison.Ordinal))
        {
            // The back action is checked before binding, so going back never requires a valid form
            // and writes no variables.
            return WorkflowStepResult.Continue(BackPort);
        }

        // The raw posted values, not the bound ones, are what the inbox submission receives later.
        var posted = ReadPosted(context.Input);
        var bound = binder.Bind(fields, posted);
        // Binding failures suspend again and pass the bound values back, so the visitor's entries
        // are echoed. ResolveValue still blanks secret and display-only fields.
        if (!bound.IsValid)
        {
            context.Journal.Write("form.invalid", $"فرم «{form.Name}» با {bound.Errors.Count} خطا برگشت خورد.");
            return context.SuspendWith(
                "form",
                await BuildViewAsync(settings, form, fields, context, bound.Values, bound.Errors, cancellationToken)
                    .ConfigureAwait(false));
        }

        // Lookup checks run only after binding succeeds and receive the bound result. A form must
        // pass both checks before anything is stored.
        var lookupResult = await lookups.CheckAsync(form.Id, fields, bound, cancellationToken).ConfigureAwait(false);
        if (!lookupResult.IsValid)
        {
            context.Journal.Write("form.invalid", $"فرم «{form.Name}» با {lookupResult.Errors.Count} خطا برگشت خورد.");
            return context.SuspendWith(
                "form",
                await BuildViewAsync(settings, form, fields, context, bound.Values, lookupResult.Errors, cancellationToken)
                    .ConfigureAwait(false));
        }

        // A blank or whitespace prefix becomes "form", and any other prefix is trimmed, so " order
        // " becomes "order". ResolveValue repeats this rule, and the two must stay in step so that
        // prefill reads the same paths written here.
        var prefix = string.IsNullOrWhiteSpace(settings.VariablePrefix) ? "form" : settings.VariablePrefix.Trim();
        var object_ = new JsonObject();
        // Field names must be unique, since ToDictionary throws on a duplicate key.
        var byName = fields.ToDictionary(item => item.Name, StringComparer.Ordinal);
        foreach (var pair in bound.Values)
        {
            // Only known multi-value fields become JSON arrays. A posted key with no matching
            // field, or a single-value field, is stored as a plain string.
            if (byName.TryGetValue(pair.Key, out var field) && FormFieldTypes.IsMultiValue(field.Type))
            {
                var items = new JsonArray();
                foreach (var item in FormFieldValues.Split(pair.Value))
                {
                    items.Add(item);
                }

                object_[pair.Key] = items;
                continue;
            }

            object_[pair.Key] = pair.Value;
        }

        // All answers go in as one object under the prefix, so each answer is reachable as
        // prefix.name, for example "form.email".
        context.Variables.SetObject(prefix, object_);
        // Secret fields are marked sensitive by the same prefix.name path the object exposes.
        foreach (var secret in fields.Where(field => FormFieldTypes.IsSecret(field.Type)))
        {
            context.Variables.MarkSensitive(prefix + "." + secret.Name);
        }

        // پاسخ در صندوق ورودی فرم‌ها ثبت می‌شود؛ اجرای آزمایشی ثبت نمی‌شود.
        if (settings.StoreSubmission && !context.IsTestRun)
        {
            // The submission carries the client IP from the run. Test runs skip this step,
            // although their answers are still written to variables.
            await submissions.SubmitAsync(form.Id, posted, context.Run.IpAddress, null, null, cancellationToken)
                .ConfigureAwait(false);
        }

        context.Journal.Write("form.accepted", $"فرم «{form.Name}» تکمیل شد.");
        return WorkflowStepResult.Continue("out");
    }

    /// <summary>
    /// نمایی از فرم برای رانش به مرورگر؛ فیلد استان با فهرست استان‌ها پر می‌شود.
    /// </summary>
    private async Task<JsonObject> BuildViewAsync(
        FormSettings settings,
        FormDefinition form,
        List<FormFieldSchema> fields,
        WorkflowActivityContext context,
        IReadOnlyDictionary<string, string>? values,
        IReadOnlyDictionary<string, string>? errors,
        CancellationToken cancellationToken)
    {
        // Provinces are fetched once, and only when some field needs them. Every province field
        // shares the same list.
        var provinces = fields.Any(field => field.Type == "province")
            ? await regions.GetProvincesAsync(cancellationToken).ConfigureAwait(false)
            : Array.Empty<string>();
        var array = new JsonArray();
        foreach (var field in fields)
        {
            var entry = new JsonObject
            {
                ["name"] = field.Name,
                ["label"] = field.Label,
                ["type"] = field.Type,
                ["required"] = field.Required,
                ["width"] = field.Width,
                ["placeholder"] = field.Placeholder,
                ["helpText"] = field.HelpText,
                ["maxLength"] = field.MaxLength,
                ["min"] = field.Min,
                ["max"] = field.Max,
                ["increment"] = field.Increment,
                ["rows"] = field.Rows,
                ["content"] = field.Content,
                ["level"] = field.Level,
                ["height"] = field.Height,
                ["icon"] = field.Icon,
                ["autocomplete"] = field.Autocomplete,
                ["confirmFor"] = field.ConfirmFor,
                ["validation"] = field.Validation,
                ["maxSelections"] = field.MaxSelections,
                ["parentField"] = field.ParentField,
                ["isDisplayOnly"] = FormFieldTypes.IsDisplayOnly(field.Type),
            };
            // File fields also carry the accepted extensions and size limit that the upload
            // service resolves for that field.
            if (field.Type == "file")
            {
                var extensions = new JsonArray();
                foreach (var extension in uploads.ResolveExtensions(field))
                {
                    extensions.Add(extension);
                }

                entry["acceptExtensions"] = extensions;
                entry["maxFileSizeBytes"] = uploads.ResolveSizeLimit(field);
            }

            // Province fields take their options from the region list and never from
            // field.Options, because the else branch is skipped even if HasOptions is true for
            // them.
            if (field.Type == "province")
            {
                var options = new JsonArray();
                foreach (var province in provinces)
                {
                    options.Add(province);
                }

                entry["options"] = options;
            }
            else if (FormFieldTypes.HasOptions(field.Type))
            {
                var options = new JsonArray();
                foreach (var option in field.Options)
                {
                    options.Add(option);
                }

                entry["options"] = options;
            }

            if (field.VisibleWhen is { } condition)
            {
                entry["visibleWhen"] = new JsonObject
                {
                    ["field"] = condition.Field,
                    ["operator"] = condition.Operator,
                    ["value"] = condition.Value,
                };
            }

            // Multi-value fields send a "values" array of preselected items, and every other field
            // sends a single "value" string.
            if (FormFieldTypes.IsMultiValue(field.Type))
            {
                var preselected = new JsonArray();
                foreach (var item in FormFieldValues.Split(ResolveValue(settings, context, field, values)))
                {
                    preselected.Add(item);
                }

                entry["values"] = preselected;
            }
            else
            {
                entry["value"] = ResolveValue(settings, context, field, values);
            }

            // Errors are matched by field name. An error keyed to a name that is not among the
            // fields shows on no field, but it still sets hasErrors.
            if (errors is not null && errors.TryGetValue(field.Name, out var fieldError))
            {
                entry["error"] = fieldError;
            }

            array.Add(entry);
        }

        // The step's own submit label wins unless it is blank, in which case the form's label is
        // used.
        return new JsonObject
        {
            ["kind"] = "form",
            ["formId"] = form.Id.ToString(),
            ["title"] = settings.Title,
            ["submitLabel"] = string.IsNullOrWhiteSpace(settings.SubmitLabel) ? form.SubmitLabel : settings.SubmitLabel,
            ["fields"] = array,
            ["hasErrors"] = errors is not null && errors.Count > 0,
        };
    }

    /// <summary>
    /// مقدار پیش‌فرض هر فیلد: ابتدا پاسخ ارسال‌شده، بعد مقدار همان فیلد در متغیرهای اجرا (در صورت فعال بودن پیش‌پرکردن)،
    /// و در آخر پیش‌فرض خود فیلد.
    /// </summary>
    private static string? ResolveValue(FormSettings settings, WorkflowActivityContext context, FormFieldSchema field, IReadOnlyDictionary<string, string>? values)
    {
        // Secret and display-only fields are checked before anything else, so no posted value, run
        // variable or default ever fills them.
        if (FormFieldTypes.IsSecret(field.Type))
        {
            // رمز پس از یک خطا در فیلد دیگر دوباره نشان داده نمی‌شود و از روی صفحه بیرون نمی‌رود.
            return null;
        }

        if (FormFieldTypes.IsDisplayOnly(field.Type))
        {
            return null;
        }

        // A posted value wins as long as its key is present, even if it is an empty string,
        // because only TryGetValue is checked.
        if (values is not null && values.TryGetValue(field.Name, out var posted))
        {
            return posted;
        }

        if (settings.PrefillFromRun)
        {
            var prefix = string.IsNullOrWhiteSpace(settings.VariablePrefix) ? "form" : settings.VariablePrefix.Trim();
            // Run variables are tried under the prefixed path first and then under the bare name.
            // With prefix "order" and field "email", "order.email" is read, then "email". An empty
            // result falls through to the field default.
            var fromRun = context.Variables.GetString(prefix + "." + field.Name) ?? context.Variables.GetString(field.Name);
            if (!string.IsNullOrEmpty(fromRun))
            {
                return fromRun;
            }
        }

        return field.DefaultValue;
    }

    /// <summary>داده‌های فرم از بدنهٔ JSON شاخه؛ همهٔ مقدارها به متن استاندارد می‌روند.</summary>
    private static FormPostedValues ReadPosted(JsonObject input)
    {
        // JSON nulls are dropped, arrays become lists of texts, and any other value becomes a
        // one-item list, so the binder always sees lists.
        var pairs = new List<KeyValuePair<string, IReadOnlyList<string>?>>(input.Count);
        foreach (var entry in input)
        {
            if (entry.Value is null)
            {
                continue;
            }

            if (entry.Value is JsonArray items)
            {
                var values = new List<string>();
                values.AddRange(items.Select(ToText));
                pairs.Add(new KeyValuePair<string, IReadOnlyList<string>?>(entry.Key, values));
                continue;
            }

            pairs.Add(new KeyValuePair<string, IReadOnlyList<string>?>(entry.Key, [ToText(entry.Value)]));
        }

        return FormPostedValues.FromPairs(pairs);
    }

    /// <summary>
    /// Strings are returned unquoted. Other values are serialized with surrounding quotes trimmed,
    /// so 42 becomes "42" and true becomes "true". A null array item becomes an empty string, and a
    /// nested object becomes its JSON text.
    /// </summary>
    private static string ToText(JsonNode? node)
    {
        return node is null
            ? string.Empty
            : node.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? node.GetValue<string>()
                : node.ToJsonString().Trim('"');
    }
}
