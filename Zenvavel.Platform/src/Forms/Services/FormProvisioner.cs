using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Forms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// Default <see cref="IFormProvisioner"/>: idempotently creates a fixed-identity built-in form on
/// first run — the same code path an admin's CreateForm would take, keyed by a required id.
/// </summary>
internal sealed class FormProvisioner : IFormProvisioner
{
    private readonly PlatformDbContext db;
    private readonly FormSchemaValidator validator;
    private readonly IClock clock;
    private readonly ILogger<FormProvisioner> logger;

    public FormProvisioner(
        PlatformDbContext db,
        FormSchemaValidator validator,
        IClock clock,
        ILogger<FormProvisioner> logger)
    {
        this.db = db;
        this.validator = validator;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // A disabled (turned-off) form is treated as absent, so a caller falls back to its
        // inline behaviour instead of rendering a dead form.
        return await db.Set<FormDefinition>().AsNoTracking()
            .AnyAsync(form => form.Id == id && form.IsEnabled, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<bool> EnsureAsync(
        Guid id,
        string name,
        IReadOnlyList<FormFieldSpec> fields,
        string? submitLabel = null,
        CancellationToken cancellationToken = default)
    {
        // A null list throws rather than being treated as an empty form, since an empty field set
        // would still be provisioned.
        ArgumentNullException.ThrowIfNull(fields);

        // Check across soft-delete: a removed built-in form must not be silently resurrected, and
        // seeding runs once per boot against possibly-persistent data.
        var exists = await db.Set<FormDefinition>()
            .IgnoreQueryFilters(["SoftDelete"])
            .AsNoTracking()
            .AnyAsync(form => form.Id == id, cancellationToken)
            .ConfigureAwait(false);
        // Any row with this id, even soft-deleted or disabled, counts as provisioned, so the
        // method returns false and never overwrites or re-enables it.
        if (exists)
        {
            return false;
        }

        // The spec list goes through the same schema normalization an admin-created form does, so
        // the stored JSON matches what the editor produces.
        var schema = ProvisionedFormFields.ToSchema(fields);
        var normalized = validator.Normalize(schema);
        if (normalized.IsFailure)
        {
            // A malformed built-in definition is a programming error, not a runtime condition —
            // but never throw on it; log it instead of staying silent.
            logger.LogError(
                "Form {FormId} ({Name}) could not be provisioned: {Message}",
                id, name, normalized.Error.Message);
            return false;
        }

        // Built-in forms start enabled, showing a message on success; a blank or whitespace label
        // falls back to the default submit text.
        var definition = new FormDefinition
        {
            Name = name,
            FieldsJson = FormSchemaValidator.Serialize(normalized.Value!),
            SubmitLabel = string.IsNullOrWhiteSpace(submitLabel) ? "ارسال" : submitLabel,
            SuccessAction = FormSuccessAction.Message,
            IsEnabled = true,
            CreatedOnUtc = clock.UtcNow,
        };
        // Fixed identity: the caller's id becomes the form's id.
        db.Entry(definition).Property(entity => entity.Id).CurrentValue = id;
        // Between the existence check and this insert another caller may add the same id; the save
        // then fails on the duplicate key rather than creating a second row.
        db.Add(definition);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Provisioned built-in form {FormId} ({Name}).", id, name);
        // True only when this call inserted the row; false covers both "already there" and "schema
        // rejected".
        return true;
    }
}
