using System.Globalization;
using System.Text;

namespace Zenvavel.Framework.Core.Globalization;

/// <summary>
/// Solar Hijri (Jalali) dates as the site shows and reads them: <c>yyyy/MM/dd</c> and
/// <c>yyyy/MM/dd HH:mm</c> in the server's time zone, with Persian digits on output. Input may use
/// Persian, Arabic or ASCII digits, and Gregorian dates (year 1700 or later) are read too.
/// </summary>
public static class PersianDate
{
    private const int FirstGregorianYear = 1700;
    private static readonly PersianCalendar Calendar = new();

    /// <summary>Replaces Persian and Arabic-Indic digits with ASCII digits.</summary>
    public static string ToAsciiDigits(this string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                >= '\u06F0' and <= '\u06F9' => (char)('0' + (character - '\u06F0')),
                >= '\u0660' and <= '\u0669' => (char)('0' + (character - '\u0660')),
                _ => character
            });
        }

        return builder.ToString();
    }

    /// <summary>Replaces ASCII digits with Persian digits.</summary>
    public static string ToPersianDigits(this string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            builder.Append(character is >= '0' and <= '9' ? (char)('\u06F0' + (character - '0')) : character);
        }

        return builder.ToString();
    }

    /// <summary>The Jalali date, e.g. <c>۱۴۰۳/۰۵/۰۱</c>.</summary>
    public static string Format(DateOnly date) => FormatDate(date.ToDateTime(TimeOnly.MinValue)).ToPersianDigits();

    /// <summary>The Jalali date of the moment in the server's time zone, with <c>HH:mm</c> when <paramref name="withTime"/>.</summary>
    public static string Format(DateTimeOffset value, bool withTime = false)
    {
        var local = TimeZoneInfo.ConvertTime(value, TimeZoneInfo.Local).DateTime;
        var text = withTime
            ? FormatDate(local) + " " + local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : FormatDate(local);
        return text.ToPersianDigits();
    }

    /// <summary>As <see cref="Format(DateTimeOffset, bool)"/>; null for no value.</summary>
    public static string? Format(DateTimeOffset? value, bool withTime = false) =>
        value is { } moment ? Format(moment, withTime) : null;

    /// <summary>Reads a date: Jalali <c>yyyy/MM/dd</c> (or with dashes), or a Gregorian date.</summary>
    public static bool TryParseDate(string? text, out DateOnly date)
    {
        date = default;
        if (!TrySplit(text, out var datePart, out var timePart) || timePart is not null
            || !TryReadDate(datePart, out var value))
        {
            return false;
        }

        date = DateOnly.FromDateTime(value);
        return true;
    }

    /// <summary>
    /// Reads a date with an optional <c>HH:mm[:ss]</c> time (midnight when absent) as a moment in
    /// the server's time zone. Jalali or Gregorian; a Gregorian value with an offset keeps it.
    /// </summary>
    public static bool TryParseDateTime(string? text, out DateTimeOffset value)
    {
        value = default;
        var normalized = text.ToAsciiDigits().Trim();
        if (normalized.Length == 0)
        {
            return false;
        }

        if (TrySplit(normalized, out var datePart, out var timePart)
            && TryReadDate(datePart, out var date)
            && TryReadTime(timePart, out var time))
        {
            value = AtLocal(date + time);
            return true;
        }

        // A Gregorian round-trip such as 2024-05-01T10:30 or an ISO moment with an offset.
        if (char.IsAsciiDigit(normalized[0])
            && DateTimeOffset.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            && parsed.Year >= FirstGregorianYear)
        {
            value = parsed;
            return true;
        }

        return false;
    }

    /// <summary>Reads a Jalali (or Gregorian) date and <c>HH:mm</c> time entered in the server's time zone; the time is required.</summary>
    public static bool TryParseLocal(string? text, out DateTimeOffset value)
    {
        value = default;
        if (!TrySplit(text, out var datePart, out var timePart) || timePart is null
            || !TryReadDate(datePart, out var date) || !TryReadTime(timePart, out var time))
        {
            return false;
        }

        value = AtLocal(date + time);
        return true;
    }

    private static string FormatDate(DateTime date) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Calendar.GetYear(date):0000}/{Calendar.GetMonth(date):00}/{Calendar.GetDayOfMonth(date):00}");

    private static DateTimeOffset AtLocal(DateTime local)
    {
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return new DateTimeOffset(unspecified, TimeZoneInfo.Local.GetUtcOffset(unspecified));
    }

    private static bool TrySplit(string? text, out string datePart, out string? timePart)
    {
        datePart = string.Empty;
        timePart = null;
        var normalized = text.ToAsciiDigits().Trim();
        if (normalized.Length == 0)
        {
            return false;
        }

        var parts = normalized.Split([' ', 'T'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 2)
        {
            return false;
        }

        datePart = parts[0];
        timePart = parts.Length == 2 ? parts[1] : null;
        return true;
    }

    private static bool TryReadDate(string text, out DateTime date)
    {
        date = default;
        var parts = text.Split('/', '-');
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var day))
        {
            return false;
        }

        try
        {
            date = year >= FirstGregorianYear
                ? new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified)
                : Calendar.ToDateTime(year, month, day, 0, 0, 0, 0);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool TryReadTime(string? text, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        if (text is null)
        {
            return true;
        }

        var parts = text.Split(':');
        if (parts.Length is < 2 or > 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || hours > 23 || minutes > 59)
        {
            return false;
        }

        var seconds = 0;
        if (parts.Length == 3
            && (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds) || seconds > 59))
        {
            return false;
        }

        time = new TimeSpan(hours, minutes, seconds);
        return true;
    }
}
