namespace Zenvavel.Framework.Core.Validation;

/// <summary>Every value format the providers contribute, by code.</summary>
public interface IValueFormatRegistry
{
    /// <summary>The format named <paramref name="code"/>, or null when none is.</summary>
    IValueFormat? Find(string code);

    /// <summary>The value in the canonical form of the named format; unchanged for an unknown code.</summary>
    string Normalize(string code, string value);

    /// <summary>An error message when the value does not fit the named format; null when it does or the code is unknown.</summary>
    string? Validate(string code, string value, string label);
}
