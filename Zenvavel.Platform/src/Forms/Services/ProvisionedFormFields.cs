using Zenvavel.Framework.Core.Forms;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// Maps a surface's published field list onto the forms domain's schema shape.
/// </summary>
internal static class ProvisionedFormFields
{
    /// <summary>
    /// Copies a published field list across, value for value.
    /// </summary>
    /// <remarks>
    /// A field is never reinterpreted here: its name, label, type and binding settings are carried over unchanged.
    /// </remarks>
    public static List<FormFieldSchema> ToSchema(IReadOnlyList<FormFieldSpec> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        // Only these settings are copied; the schema's options, bounds, selection ceiling and
        // visibility rule are left at their defaults.
        return fields.Select(static field => new FormFieldSchema
        {
            Name = field.Name,
            Label = field.Label,
            Type = field.Type,
            Required = field.Required,
            Width = field.Width,
            Placeholder = field.Placeholder,
            HelpText = field.HelpText,
            MaxLength = field.MaxLength,
            ConfirmFor = field.ConfirmFor,
            Validation = field.Validation,
        }).ToList();
    }
}
