/*
 * Admin-side create, read, update and delete operations for form definitions stored through
 * PlatformDbContext. Reads project rows with AsNoTracking and turn the stored FieldsJson into
 * field lists with FormSchemaValidator.Deserialize. Writes first pass incoming fields through
 * validator.Normalize and, if it fails, return its error as a failed Result before any
 * SaveChangesAsync. Create and Update share Apply, which serializes the normalized fields and
 * trims, caps or clears each setting before one save. A form that isn't found gives null from
 * GetForBuilderAsync and a "form.not_found" failure from the write methods.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Forms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

public sealed class FormAdminService(
    PlatformDbContext dbContext,
    FormSchemaValidator validator,
    IProvisionedFormRegistry provisionedForms)
{
    /// <summary>
    /// Upper bound for RetentionDays in Apply: a request for 5000 days is stored as 3650.
    /// </summary>
    private const int MaxRetentionDays = 3650;

    public async Task<IReadOnlyList<FormListItem>> GetFormsAsync(CancellationToken cancellationToken = default)
    {
        // The projection pulls only the columns needed plus Submissions.Count, so submission rows
        // aren't materialized; the field count is worked out later, in memory, from the raw
        // FieldsJson.
        var forms = await dbContext.Set<FormDefinition>()
            .AsNoTracking()
            .OrderBy(form => form.Name)
            .Select(form => new
            {
                form.Id,
                form.Name,
                form.FieldsJson,
                form.IsEnabled,
                Modified = form.ModifiedOnUtc ?? form.CreatedOnUtc,
                SubmissionCount = form.Submissions.Count,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var items = new List<FormListItem>();
        // Each form's JSON is deserialized once, and only the length of the resulting list is
        // kept.
        items.AddRange(forms.Select(form => new FormListItem(
                form.Id,
                form.Name,
                FormSchemaValidator.Deserialize(form.FieldsJson).Count,
                form.SubmissionCount,
                form.IsEnabled,
                form.Modified)));

        return items;
    }

    public async Task<FormBuilderModel?> GetForBuilderAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var form = await dbContext.Set<FormDefinition>()
            .AsNoTracking()
            .Where(item => item.Id == id)
            .Select(item => new
            {
                Settings = new FormEditModel
                {
                    Id = item.Id,
                    Name = item.Name,
                    SubmitLabel = item.SubmitLabel,
                    SuccessAction = item.SuccessAction,
                    SuccessMessage = item.SuccessMessage,
                    SuccessRedirectUrl = item.SuccessRedirectUrl,
                    NotifyEmail = item.NotifyEmail,
                    RetentionDays = item.RetentionDays,
                    IsEnabled = item.IsEnabled,
                },
                item.FieldsJson,
                SubmissionCount = item.Submissions.Count,
            })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (form is null)
        {
            return null;
        }

        // A registry entry for this id marks the form as provisioned and supplies its description
        // as the builder note; with no entry the note is null.
        var descriptor = provisionedForms.Find(id);
        return new FormBuilderModel
        {
            Id = form.Settings.Id,
            Form = form.Settings,
            Fields = FormSchemaValidator.Deserialize(form.FieldsJson),
            SubmissionCount = form.SubmissionCount,
            MaxFields = FormSchemaValidator.MaxFields,
            ProvisionedNote = descriptor?.Description,
            IsProvisioned = descriptor is not null,
        };
    }

    public async Task<Result> RestoreProvisionedAsync(
        Guid id,
        IReadOnlyList<FormFieldSpec> fields,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fields);

        // Loaded with tracking, so the FieldsJson assignment below is picked up by
        // SaveChangesAsync.
        var form = await dbContext.Set<FormDefinition>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return Result.Failure(new Error("form.not_found", "فرم یافت نشد."));
        }

        // The supplied specs go through the same normalization as user edits; only FieldsJson is
        // replaced, and name, labels and other settings keep their stored values.
        var normalized = validator.Normalize(ProvisionedFormFields.ToSchema(fields));
        if (normalized.IsFailure)
        {
            return Result.Failure(normalized.Error);
        }

        form.FieldsJson = FormSchemaValidator.Serialize(normalized.Value!);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result<Guid>> CreateAsync(FormDesignRequest input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Validation runs before the entity exists, so an invalid schema leaves nothing added to
        // the context.
        var normalized = validator.Normalize(input.Fields);
        if (normalized.IsFailure)
        {
            return Result.Failure<Guid>(normalized.Error);
        }

        var form = new FormDefinition
        {
            Name = input.Name.Trim(),
        };
        Apply(form, input, normalized.Value!);
        dbContext.Add(form);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(form.Id);
    }

    public async Task<Result> UpdateAsync(FormDesignRequest input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var form = await dbContext.Set<FormDefinition>()
            .FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return Result.Failure(new Error("form.not_found", "فرم یافت نشد."));
        }

        // The lookup comes before normalization, so an unknown id reports not found even when the
        // fields are also invalid.
        var normalized = validator.Normalize(input.Fields);
        if (normalized.IsFailure)
        {
            return Result.Failure(normalized.Error);
        }

        form.Name = input.Name.Trim();
        Apply(form, input, normalized.Value!);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var form = await dbContext.Set<FormDefinition>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return Result.Failure(new Error("form.not_found", "فرم یافت نشد."));
        }

        dbContext.Remove(form);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    private static void Apply(FormDefinition form, FormDesignRequest input, List<FormFieldSchema> fields)
    {
        form.FieldsJson = FormSchemaValidator.Serialize(fields);
        // A null, empty or whitespace-only label falls back to the default label; anything else is
        // trimmed and capped at 100 characters.
        form.SubmitLabel = Truncate(input.SubmitLabel, 100) ?? "ارسال";
        form.SuccessAction = input.SuccessAction;
        form.SuccessMessage = Truncate(input.SuccessMessage, 1000);
        form.SuccessRedirectUrl = NormalizeLocalUrl(input.SuccessRedirectUrl);
        form.NotifyEmail = Truncate(input.NotifyEmail, 256);
        // Null, zero or negative values store null; 30 stays 30 and 5000 becomes 3650.
        form.RetentionDays = input.RetentionDays is > 0
            ? Math.Min(input.RetentionDays.Value, MaxRetentionDays)
            : null;
        form.IsEnabled = input.IsEnabled;
    }

    private static string? Truncate(string? value, int max)
    {
        var normalized = value?.Trim();
        // Trims before cutting, so "  abcd  " with max 2 becomes "ab", and a whitespace-only value
        // becomes null rather than an empty string.
        return string.IsNullOrEmpty(normalized) ? null : normalized[..Math.Min(normalized.Length, max)];
    }

    private static string? NormalizeLocalUrl(string? value)
    {
        var normalized = value?.Trim();
        // Values that are too long are dropped rather than cut, since a truncated URL would point
        // somewhere else.
        if (string.IsNullOrEmpty(normalized) || normalized.Length > 2048)
        {
            return null;
        }

        return normalized.StartsWith('/') && !normalized.StartsWith("//", StringComparison.Ordinal)
            && !normalized.StartsWith("/\\", StringComparison.Ordinal)
            ? normalized
            : null;
    }
}
