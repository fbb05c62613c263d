namespace Zenvavel.Framework.Core.Validation;

/// <summary>A named value format (a form field's validation rule), such as a mobile number or a national code.</summary>
public interface IValueFormat
{
    /// <summary>The code a field names the format by.</summary>
    string Code { get; }

    /// <summary>The name shown to editors.</summary>
    string DisplayName { get; }

    /// <summary>The canonical form of <paramref name="value"/>, or the value unchanged when it has none.</summary>
    string Normalize(string value);

    /// <summary>An error message naming <paramref name="label"/> when <paramref name="value"/> does not fit; null when it does.</summary>
    string? Validate(string value, string label);
}
