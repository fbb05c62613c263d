/*
 * Moves one form definition into and out of a portable package. Export reads a form's settings and
 * stored field JSON without tracking, turns the fields into a typed list, and serializes both into
 * a JSON element named after the form. Inspect and import share one payload reader and one lookup
 * of an optional target form by identifier. Inspect only builds a preview plan with warnings,
 * while import builds a design request and hands it to the form admin service to create or update
 * a form. The import mode picks the branch: Skip leaves a found target untouched, Replace
 * overwrites a found target, and other cases create a new form.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// The forms adapter for <see cref="PortableResourceService"/>. Exports the design fields and the submit
/// behaviour; imports create a fresh form or replace a targeted one. File fields are carried as field
/// definitions only — no uploaded file moves with the package, and the file reports record that explicitly.
/// </summary>
internal sealed class FormPortableHandler : IPortableResourceHandler
{
    /// <summary>
    /// The payload version of this handler.
    /// </summary>
    public const int PayloadVersion = 1;

    private readonly PlatformDbContext dbContext;
    private readonly FormAdminService forms;
    private readonly FormSchemaValidator validator;

    /// <summary>
    /// Initializes a new instance of the <see cref="FormPortableHandler"/> class.
    /// </summary>
    public FormPortableHandler(
        PlatformDbContext dbContext,
        FormAdminService forms,
        FormSchemaValidator validator)
    {
        this.dbContext = dbContext; this.forms = forms; this.validator = validator;
    }
    /// <summary>
    /// Gets the stable resource-kind identifier.
    /// </summary>
    public string Kind => "form";
    /// <summary>
    /// Exports the form with the provided identifier.
    /// </summary>
    public async Task<PortableExport?> ExportAsync(string id, CancellationToken cancellationToken = default)
    {
        // An identifier that is not a GUID gives the same null as a form that does not exist, so
        // callers cannot tell the two apart.
        if (!Guid.TryParse(id, out var formId))
        {
            return null;
        }

        // Only the exported columns are projected, so the form's own identifier and its notify
        // email never enter the package.
        var form = await dbContext.Set<FormDefinition>()
            .AsNoTracking()
            .Where(item => item.Id == formId)
            .Select(item => new
            {
                item.Name,
                item.SubmitLabel,
                item.SuccessAction,
                item.SuccessMessage,
                item.SuccessRedirectUrl,
                item.RetentionDays,
                item.IsEnabled,
                item.FieldsJson
            })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return null;
        }

        var payload = new FormPortablePayload
        {
            Settings = new FormPortableSettings
            {
                SubmitLabel = form.SubmitLabel,
                SuccessAction = form.SuccessAction,
                SuccessMessage = form.SuccessMessage,
                SuccessRedirectUrl = form.SuccessRedirectUrl,
                RetentionDays = form.RetentionDays,
                IsEnabled = form.IsEnabled
            },
            Fields = FormSchemaValidator.Deserialize(form.FieldsJson)
        };
        // This uses the same generated type info that ReadPayload deserializes with, so exported
        // packages match the shape that import expects.
        var payloadElement = JsonSerializer.SerializeToElement(payload, FormPortableJsonContext.Default.FormPortablePayload);
        return new PortableExport(form.Name, payloadElement);
    }

    /// <summary>
    /// Builds the safe preview for a form package without changing any records.
    /// </summary>
    public async Task<PortableImportPlan> InspectAsync(
        PortableEnvelope envelope,
        PortableImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope); ArgumentNullException.ThrowIfNull(options);
        var read = ReadPayload(envelope);
        if (read.IsFailure)
        {
            return PortableImportPlan.Refused(read.Error.Message);
        }

        // Normalization can drop entries it does not recognise. The count comparison below relies
        // on this: for example, 5 fields read but 4 normalized adds the unrecognised-elements
        // warning.
        var fields = validator.Normalize(read.Value.Fields);
        if (fields.IsFailure)
        {
            return PortableImportPlan.Refused(fields.Error.Message);
        }

        // The name is chosen before the target lookup, but the plan uses the target's name instead
        // whenever a replacement happens.
        var name = ChooseName(envelope, options);
        var target = await FindTargetAsync(options, cancellationToken).ConfigureAwait(false);
        // In the preview, Replace with no resolvable target is refused rather than falling back to
        // creating a form.
        if (options.Mode == PortableImportMode.Replace && target is null)
        {
            return PortableImportPlan.Refused("فرمی برای جایگزینی انتخاب نشده است.");
        }

        var warnings = new List<string>();
        if (read.Value.Fields.Count != fields.Value.Count)
        {
            warnings.Add("برخی عناصر فایل شناخته نشدند و نادیده گرفته می‌شوند.");
        }

        // File fields get a warning because only their definitions are carried and no uploaded
        // files come with them.
        if (fields.Value.Any(field => field.Type == "file"))
        {
            warnings.Add("فیلدهای پیوست فقط تعریف می‌شوند؛ فایل‌های ارسال‌شده منتقل نمی‌شوند.");
        }

        // Skip with an existing target reports one Unchanged entry under the target's name and
        // still passes along the collected warnings.
        if (options.Mode == PortableImportMode.Skip && target is not null)
        {
            return new PortableImportPlan
            {
                Name = target.Name,
                Message = $"«{target.Name}» از قبل وجود دارد و دست‌نخورده می‌ماند.",
                Changes = [new PortableImportChange(PortableChangeAction.Unchanged, target.Name, "این فرم از قبل موجود است.")],
                Warnings = warnings
            };
        }

        // The change detail is the normalized field count written with Persian digits.
        var replacing = options.Mode == PortableImportMode.Replace && target is not null;
        return new PortableImportPlan
        {
            Name = replacing ? target!.Name : name,
            Message = replacing ? $"فیلدها و تنظیمات «{target!.Name}» با محتوای این فایل جایگزین می‌شود." : $"فرم تازه‌ای با نام «{name}» ساخته می‌شود.",
            Changes = [new PortableImportChange(replacing ? PortableChangeAction.Replaced : PortableChangeAction.Created, replacing ? target!.Name : name, $"{PersianDate.ToPersianDigits(fields.Value.Count.ToString())} فیلد")],
            Warnings = warnings
        };
    }

    /// <summary>
    /// Applies the selected form package by creating a fresh form or replacing a typed target.
    /// </summary>
    public async Task<Result<PortableImportOutcome>> ImportAsync(
        PortableEnvelope envelope,
        PortableImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        // Import does not normalize; the fields go to the admin service exactly as read, and the
        // reported count is the number of those entries.
        var read = ReadPayload(envelope);
        if (read.IsFailure)
        {
            return Result.Failure<PortableImportOutcome>(read.Error);
        }
        var payload = read.Value;
        var target = await FindTargetAsync(options, cancellationToken).ConfigureAwait(false);
        if (options.Mode == PortableImportMode.Skip && target is not null)
        {
            // A skipped import reports the target's id and name, with created false and a field
            // count of 0.
            return Result.Success(new PortableImportOutcome(target.Id.ToString(), target.Name, false, 0));
        }
        var replacing = options.Mode == PortableImportMode.Replace && target is not null;
        // When replacing, the target's name wins over any name given in the options or the
        // envelope.
        var name = replacing ? target!.Name : ChooseName(envelope, options);
        var request = new FormDesignRequest
        {
            Id = replacing ? target!.Id : Guid.Empty,
            Name = name,
            SubmitLabel = payload.Settings.SubmitLabel,
            SuccessAction = payload.Settings.SuccessAction,
            SuccessMessage = payload.Settings.SuccessMessage,
            SuccessRedirectUrl = payload.Settings.SuccessRedirectUrl,
            NotifyEmail = replacing ? target!.NotifyEmail : null,
            RetentionDays = payload.Settings.RetentionDays,
            IsEnabled = payload.Settings.IsEnabled,
            Fields = payload.Fields
        };
        if (replacing)
        {
            // A successful update reports created false and keeps the target's id.
            var updated = await forms.UpdateAsync(request, cancellationToken).ConfigureAwait(false);
            return updated.IsFailure ? Result.Failure<PortableImportOutcome>(updated.Error) : Result.Success(new PortableImportOutcome(target!.Id.ToString(), name, false, payload.Fields.Count));
        }
        var created = await forms.CreateAsync(request, cancellationToken).ConfigureAwait(false);
        // On creation, the outcome carries the id returned by the admin service and sets created
        // to true.
        return created.IsFailure ? Result.Failure<PortableImportOutcome>(created.Error) : Result.Success(new PortableImportOutcome(created.Value.ToString(), name, true, payload.Fields.Count));
    }

    private static Result<FormPortablePayload> ReadPayload(PortableEnvelope envelope)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<FormPortablePayload>(
                envelope.Payload,
                FormPortableJsonContext.Default.FormPortablePayload);
            // A payload that deserializes to null, or that has no fields, fails with the
            // empty-import error; inspect and import both stop on it.
            return payload is null || payload.Fields.Count == 0
                ? Result.Failure<FormPortablePayload>(new Error("form.import_empty", "این فایل هیچ فیلدی برای ساختن فرم ندارد."))
                : Result.Success(payload);
        }
        catch (JsonException)
        {
            // Only JSON errors become the invalid-structure failure; any other exception
            // propagates to the caller.
            return Result.Failure<FormPortablePayload>(new Error("form.import_invalid", "ساختار این فایل با یک فرم پوشش سازگار نیست."));
        }
    }

    private static string ChooseName(PortableEnvelope envelope, PortableImportOptions options)
    {
        // A non-blank name in the options wins; otherwise the envelope's name is used. For
        // example, options "  " with envelope " Survey " gives "Survey".
        var name = string.IsNullOrWhiteSpace(options.Name) ? envelope.Name : options.Name;
        name = name.Trim();
        // After trimming, a name longer than 200 characters keeps its first 200, so 250 characters
        // become 200. An empty name becomes the default imported-form name.
        return name.Length > 200 ? name[..200] : name.Length == 0 ? "فرم واردشده" : name;
    }

    private async Task<FormDefinition?> FindTargetAsync(PortableImportOptions options, CancellationToken cancellationToken)
    {
        // A missing or non-GUID TargetId means no target, so Skip and Replace then behave like a
        // fresh creation in import.
        if (!Guid.TryParse(options.TargetId, out var id))
        {
            return null;
        }
        // The target is read without tracking; it is only used for its id, name and notify email,
        // and changes are made through the admin service.
        return await dbContext.Set<FormDefinition>().AsNoTracking().FirstOrDefaultAsync(form => form.Id == id, cancellationToken).ConfigureAwait(false);
    }
}
