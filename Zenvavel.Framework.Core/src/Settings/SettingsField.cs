namespace Zenvavel.Framework.Core.Settings;

/// <summary>One input of a settings schema or of a settings action.</summary>
public sealed class SettingsField
{
    /// <summary>The JSON property name the value is read from and written to.</summary>
    public required string Name { get; init; }

    public required string Label { get; init; }

    /// <summary>The input kind, e.g. <c>text</c>, <c>number</c>, <c>toggle</c>, <c>choice</c>, <c>email</c>.</summary>
    public required string Kind { get; init; }

    public string? Group { get; init; }

    public int Order { get; init; }

    public bool Required { get; init; }

    public bool ReadOnly { get; init; }

    public bool Sensitive { get; init; }

    public int? MaxLength { get; init; }

    /// <summary>The visible lines of a multi-line text input.</summary>
    public int? Rows { get; init; }

    public string? Placeholder { get; init; }

    public string? Help { get; init; }

    public string? Default { get; init; }

    public IReadOnlyList<SettingsChoice>? Options { get; init; }
}
