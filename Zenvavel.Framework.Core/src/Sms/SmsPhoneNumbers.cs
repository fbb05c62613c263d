using System.Globalization;
using System.Text;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>Reads mobile numbers as people type them and gives their normalised shapes.</summary>
public static class SmsPhoneNumbers
{
    public const string DefaultCountryCode = "98";

    /// <summary>Country code of Iran, whose mobiles are ten national digits starting with 9.</summary>
    private const string IranCountryCode = "98";

    private static readonly char[] ListSeparators = ['\n', '\r', ',', '،', ';', '؛', '\t'];

    /// <summary>
    /// Reads <paramref name="input"/>: "+98 912 123 4567", "00989121234567", "989121234567",
    /// "09121234567" and "9121234567" all give +989121234567. Persian and Arabic digits are read,
    /// spaces, dashes, dots and brackets are ignored; anything else fails.
    /// </summary>
    public static bool TryNormalize(string? input, out SmsPhoneNumber number, string defaultCountryCode = DefaultCountryCode)
    {
        number = default;
        if (!TryReadDigits(input, out var digits, out var international))
        {
            return false;
        }

        var countryCode = string.IsNullOrWhiteSpace(defaultCountryCode) ? DefaultCountryCode : defaultCountryCode.Trim().TrimStart('+');
        if (!international)
        {
            if (digits.StartsWith("00", StringComparison.Ordinal))
            {
                digits = digits[2..];
                international = true;
            }
            else if (digits.StartsWith('0'))
            {
                // A trunk zero: the rest is the national number of the default country.
                digits = countryCode + digits[1..];
                international = true;
            }
            else if (!(digits.StartsWith(countryCode, StringComparison.Ordinal)
                       && IsValidNational(countryCode, digits[countryCode.Length..])))
            {
                // Not the country code followed by a valid national number, so a national number
                // typed without its trunk zero.
                digits = countryCode + digits;
            }
        }

        if (digits.Length is < 8 or > 15 || digits[0] == '0')
        {
            return false;
        }

        string national;
        if (digits.StartsWith(countryCode, StringComparison.Ordinal))
        {
            var rest = digits[countryCode.Length..];
            if (!IsValidNational(countryCode, rest))
            {
                return false;
            }

            national = "0" + rest;
        }
        else if (digits.StartsWith(IranCountryCode, StringComparison.Ordinal)
                 && !IsValidNational(IranCountryCode, digits[IranCountryCode.Length..]))
        {
            return false;
        }
        else
        {
            national = "+" + digits;
        }

        number = new SmsPhoneNumber("+" + digits, national);
        return true;
    }

    /// <summary>The international shape of <paramref name="input"/>, or <c>null</c> when it is no number.</summary>
    public static string? Normalize(string? input, string defaultCountryCode = DefaultCountryCode) =>
        TryNormalize(input, out var number, defaultCountryCode) ? number.International : null;

    /// <summary>
    /// Reads each input once: blanks are skipped, the first copy of a number is kept, and what does
    /// not read goes to <paramref name="invalid"/> as typed (trimmed).
    /// </summary>
    public static IReadOnlyList<SmsPhoneNumber> NormalizeMany(IEnumerable<string?> inputs, out IReadOnlyList<string> invalid,
        string defaultCountryCode = DefaultCountryCode)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var numbers = new List<SmsPhoneNumber>();
        var rejected = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var input in inputs)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                continue;
            }

            if (!TryNormalize(input, out var number, defaultCountryCode))
            {
                rejected.Add(input.Trim());
            }
            else if (seen.Add(number.International))
            {
                numbers.Add(number);
            }
        }

        invalid = rejected;
        return numbers;
    }

    /// <summary>Reads a pasted list: one number a line, or separated by commas, semicolons or tabs.</summary>
    public static IReadOnlyList<SmsPhoneNumber> ParseList(string? text, out IReadOnlyList<string> rejected,
        string defaultCountryCode = DefaultCountryCode) =>
        NormalizeMany((text ?? string.Empty).Split(ListSeparators), out rejected, defaultCountryCode);

    /// <summary>
    /// A number for logs and screens that hides all but its first four and last three characters,
    /// "+98912****567"; a short value keeps only its last two.
    /// </summary>
    public static string Mask(string? recipient)
    {
        if (string.IsNullOrWhiteSpace(recipient))
        {
            return string.Empty;
        }

        var value = recipient.Trim();
        if (value.Length <= 8)
        {
            return new string('*', Math.Max(value.Length - 2, 1)) + value[Math.Max(value.Length - 2, 0)..];
        }

        return value[..4] + new string('*', value.Length - 7) + value[^3..];
    }

    private static bool TryReadDigits(string? input, out string digits, out bool international)
    {
        digits = string.Empty;
        international = false;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();
        if (text.StartsWith('+'))
        {
            international = true;
            text = text[1..];
        }

        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (char.IsDigit(character))
            {
                // Persian (۰-۹) and Arabic-Indic digits read as their ASCII values.
                builder.Append((char)('0' + CharUnicodeInfo.GetDecimalDigitValue(character)));
            }
            else if (!(char.IsWhiteSpace(character) || character is '-' or '.' or '(' or ')' or '\u200C'))
            {
                return false;
            }
        }

        digits = builder.ToString();
        return digits.Length > 0;
    }

    private static bool IsValidNational(string countryCode, string national) =>
        countryCode == IranCountryCode
            ? national.Length == 10 && national[0] == '9'
            : national.Length >= 6 && national[0] != '0';
}
