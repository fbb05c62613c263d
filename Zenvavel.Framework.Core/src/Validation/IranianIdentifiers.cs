using Zenvavel.Framework.Core.Globalization;

namespace Zenvavel.Framework.Core.Validation;

/// <summary>Rules for Iranian identifiers.</summary>
public static class IranianIdentifiers
{
    /// <summary>
    /// The national code as ten ASCII digits: Persian or Arabic digits are converted and spaces
    /// and dashes dropped. Null when nothing is given.
    /// </summary>
    public static string? NormalizeNationalCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var ascii = value.ToAsciiDigits();
        return string.Concat(ascii.Where(character => !char.IsWhiteSpace(character) && character != '-'));
    }

    /// <summary>
    /// Whether <paramref name="value"/> (normalized first) is a national code: ten digits whose
    /// last is the check digit of the first nine (weights 10..2, modulo 11).
    /// </summary>
    public static bool IsValidNationalCode(string? value)
    {
        var code = NormalizeNationalCode(value);
        if (code is null || code.Length != 10 || !code.All(char.IsAsciiDigit))
        {
            return false;
        }

        var sum = 0;
        for (var index = 0; index < 9; index++)
        {
            sum += (code[index] - '0') * (10 - index);
        }

        var remainder = sum % 11;
        var check = code[9] - '0';
        return remainder < 2 ? check == remainder : check == 11 - remainder;
    }
}
