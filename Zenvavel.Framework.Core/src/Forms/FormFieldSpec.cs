namespace Zenvavel.Framework.Core.Forms;

/// <summary>A field of a provisioned form, published by the module that owns the form.</summary>
public sealed record FormFieldSpec
{
    public required string Name { get; init; }

    public required string Label { get; init; }

    /// <summary>The forms domain's field type key ("text", "email", ...).</summary>
    public required string Type { get; init; }

    public bool Required { get; init; }

    /// <summary>Grid columns out of 12.</summary>
    public int Width { get; init; } = 12;

    public string? Placeholder { get; init; }

    public string? HelpText { get; init; }

    public int? MaxLength { get; init; }

    /// <summary>The name of the field this one must repeat.</summary>
    public string? ConfirmFor { get; init; }

    public string? Validation { get; init; }
}
