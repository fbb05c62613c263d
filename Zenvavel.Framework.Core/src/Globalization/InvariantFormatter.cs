namespace Zenvavel.Framework.Core.Globalization;

/// <summary>Formats interpolated text with the invariant culture, whatever the request's culture is.</summary>
public static class InvariantFormatter
{
    public static string FormatInvariant(FormattableString text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return FormattableString.Invariant(text);
    }
}
