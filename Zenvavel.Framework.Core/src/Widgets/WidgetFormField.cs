/*
 * Describes one form field as the form widget renders it: name, label, input type, grid width,
 * defaults, limits, file rules, parent and visibility condition. Every member is init-only, so a
 * field cannot change after it is built.
 */
using Zenvavel.Framework.Core.Validation;

namespace Zenvavel.Framework.Core.Widgets;

/// <summary>One field of a form as the form widget renders it.</summary>
public sealed class WidgetFormField
{
    public required string Name { get; init; }

    public required string Label { get; init; }

    public required string InputType { get; init; }

    public bool IsRequired { get; init; }

    public string? Placeholder { get; init; }

    public IReadOnlyList<string>? Options { get; init; }

    /// <summary>Grid columns out of 12.</summary>
    public int Width { get; init; }

    public int? MaxLength { get; init; }

    public string? HelpText { get; init; }

    public string? DefaultValue { get; init; }

    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> DefaultValues { get; init; } = [];

    /// <summary>
    /// Kept as text rather than a number, as Max is.
    /// </summary>
    public string? Min { get; init; }

    public string? Max { get; init; }

    public double? Increment { get; init; }

    public int? Rows { get; init; }

    public string? Content { get; init; }

    public int? Level { get; init; }

    public int? Height { get; init; }

    public string? Icon { get; init; }

    public string? Autocomplete { get; init; }

    public string? ConfirmFor { get; init; }

    public string? Validation { get; init; }

    public int? MaxSelections { get; init; }

    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> AcceptExtensions { get; init; } = [];

    public long? MaxFileSizeBytes { get; init; }

    public string? ParentField { get; init; }

    public ValueCondition? VisibleWhen { get; init; }

    public bool IsDisplayOnly { get; init; }

    public bool IsStep { get; init; }
}
