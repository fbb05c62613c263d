/*
 * Holds the settings of one form field as plain mutable properties, plus an optional condition
 * object that names another field, an operator string and a value.
 */
namespace Zenvavel.Platform.Features.Forms.Models;

public sealed class FormFieldSchema
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Type is a plain string, so nothing here limits it to the values in FormFieldTypes.All.
    /// </summary>
    public string Type { get; set; } = FormFieldTypes.Text;
    public bool Required { get; set; }
    public string? Placeholder { get; set; }
    public int? MaxLength { get; set; }
    public string? HelpText { get; set; }
    public string? DefaultValue { get; set; }
    /// <summary>
    /// Options starts as an empty list rather than null, so readers can enumerate it without a null
    /// check. Accept starts the same way.
    /// </summary>
    public List<string> Options { get; set; } = new();

    public int Width { get; set; } = 12;

    public string? Min { get; set; }
    public string? Max { get; set; }
    public double? Increment { get; set; }

    public int? Rows { get; set; }

    public string? Content { get; set; }
    public int? Level { get; set; }
    public int? Height { get; set; }

    public string? ConfirmFor { get; set; }

    public string? Validation { get; set; }

    public string? Icon { get; set; }
    public string? Autocomplete { get; set; }

    public int? MaxSelections { get; set; }
    public List<string> Accept { get; set; } = new();
    public long? MaxFileSizeBytes { get; set; }

    public string? ParentField { get; set; }

    public FormFieldCondition? VisibleWhen { get; set; }
}

public sealed class FormFieldCondition
{
    public string Field { get; set; } = string.Empty;
    /// <summary>
    /// Field and Operator are not checked in this class, and a new condition starts as equals with
    /// a null Value.
    /// </summary>
    public string Operator { get; set; } = "equals";
    public string? Value { get; set; }
}
