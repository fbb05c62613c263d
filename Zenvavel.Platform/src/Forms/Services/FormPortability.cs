using Zenvavel.Framework.Core.Portability;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// The Forms engine's export/import slice: a form's settings and fields travel. Submissions,
/// uploads and view events are <em>data</em>, not a definition, and never travel.
/// </summary>
internal sealed class FormPortableResourceProvider : IPortableResourceProvider
{
    /// <summary>
    /// One descriptor is returned: forms export as a single kind, gated by the forms-manage
    /// permission.
    /// </summary>
    public IEnumerable<PortableResourceDescriptor> GetResources()
        =>
        [
            new PortableResourceDescriptor
            {
                Kind = "form",
                DisplayName = "فرم",
                FileStem = "form",
                SchemaVersion = 1,
                RequiredPermission = "content.forms.manage",
            },
        ];
}

/// <summary>A form's behaviour as a reader sees it on the wire.</summary>
internal sealed class FormPortableSettings
{
    public FormSuccessAction SuccessAction { get; set; }

    /// <summary>
    /// The defaults apply when an imported file omits the property, so a form missing these
    /// settings imports enabled, with the standard submit label.
    /// </summary>
    public string SubmitLabel { get; set; } = "ارسال";

    public string? SuccessMessage { get; set; }

    public string? SuccessRedirectUrl { get; set; }

    /// <summary>
    /// Null is kept distinct from zero here, so a missing retention setting survives the export and
    /// import unchanged.
    /// </summary>
    public int? RetentionDays { get; set; }

    public bool IsEnabled { get; set; } = true;
}

/// <summary>The type-specific payload for a form: its settings and its fields.</summary>
internal sealed class FormPortablePayload
{
    public FormPortableSettings Settings { get; set; } = new();

    /// <summary>
    /// Fields travel as full schema objects, so ParentField links between province and city fields
    /// survive only if both fields are exported together.
    /// </summary>
    public List<FormFieldSchema> Fields { get; set; } = [];
}
