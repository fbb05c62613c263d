/*
 * Looks up an enabled form by id and turns its stored JSON field schema into a definition the
 * widget can render. It reads only the id, fields JSON and submit label from the database, then
 * deserializes the fields. The province list is loaded only when some field needs it. The upload
 * service supplies file limits for file fields.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;
using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Platform.Features.Forms.Services;

internal sealed class WidgetFormProvider(PlatformDbContext dbContext, FormRegionService regions, FormUploadService uploads) : IWidgetFormProvider
{
    public async Task<WidgetFormDefinition?> FindAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The query projects to three columns without change tracking, so a missing id and a
        // disabled form both yield null.
        var form = await dbContext.Set<FormDefinition>().AsNoTracking()
            .Where(item => item.Id == id && item.IsEnabled)
            .Select(item => new { item.Id, item.FieldsJson, item.SubmitLabel })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (form is null) return null;

        var fields = FormSchemaValidator.Deserialize(form.FieldsJson);
        // The province list is fetched once and shared by every "province" field; with no such
        // field, the region service is never called and an empty array stands in.
        var hasProvinceField = fields.Any(field => field.Type == "province");
        var provinces = hasProvinceField ? await regions.GetProvincesAsync(cancellationToken).ConfigureAwait(false) : Array.Empty<string>();
        // Fields whose type IsSecret accepts never send their default value. Multi-value types
        // also get DefaultValue split into DefaultValues. An empty Options list becomes null,
        // except for province fields, which always get the loaded list. Non-file fields get no
        // extensions and no size limit.
        var widgetFields = fields.Select(field => new WidgetFormField
        {
            Name = field.Name,
            Label = field.Label,
            InputType = field.Type,
            IsRequired = field.Required,
            Placeholder = field.Placeholder,
            Options = field.Type == "province" ? provinces : field.Options.Count > 0 ? field.Options : null,
            Width = field.Width,
            MaxLength = field.MaxLength,
            HelpText = field.HelpText,
            DefaultValue = FormFieldTypes.IsSecret(field.Type) ? null : field.DefaultValue,
            DefaultValues = FormFieldTypes.IsMultiValue(field.Type) ? FormFieldValues.Split(field.DefaultValue) : [],
            Min = field.Min,
            Max = field.Max,
            Increment = field.Increment,
            Rows = field.Rows,
            Content = field.Content,
            Level = field.Level,
            Height = field.Height,
            Icon = field.Icon,
            Autocomplete = field.Autocomplete,
            ConfirmFor = field.ConfirmFor,
            Validation = field.Validation,
            MaxSelections = field.MaxSelections,
            AcceptExtensions = field.Type == "file" ? uploads.ResolveExtensions(field) : [],
            MaxFileSizeBytes = field.Type == "file" ? uploads.ResolveSizeLimit(field) : null,
            ParentField = field.ParentField,
            VisibleWhen = field.VisibleWhen is { } cond ? new Zenvavel.Framework.Core.Validation.ValueCondition(cond.Field, cond.Operator, cond.Value) : null,
            IsDisplayOnly = FormFieldTypes.IsDisplayOnly(field.Type),
            IsStep = field.Type == "step"
        }).ToList();

        // An empty or whitespace SubmitLabel falls back to the fixed button label; "zenvavel_hp"
        // names the hidden anti-spam field the submit endpoint is expected to check.
        return new WidgetFormDefinition(form.Id, "/forms/submit", string.IsNullOrWhiteSpace(form.SubmitLabel) ? "ارسال" : form.SubmitLabel, widgetFields, "zenvavel_hp");
    }
}
