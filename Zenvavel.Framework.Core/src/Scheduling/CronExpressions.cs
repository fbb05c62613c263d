using System.Globalization;

namespace Zenvavel.Framework.Core.Scheduling;

/// <summary>Builds and checks five-field cron text (minute hour day-of-month month day-of-week).</summary>
public static class CronExpressions
{
    public static string EveryMinute() => "* * * * *";

    /// <summary>Every <paramref name="minutes"/> minutes of each hour, from minute 0.</summary>
    public static string MinuteInterval(int minutes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(minutes, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(minutes, 59);
        return minutes == 1 ? EveryMinute() : $"*/{minutes} * * * *";
    }

    /// <summary>Once an hour at <paramref name="minute"/>.</summary>
    public static string Hourly(int minute) => $"{Minute(minute)} * * * *";

    /// <summary>At <paramref name="minute"/> of every <paramref name="hours"/>th hour from midnight; 24 or more is once a day at midnight.</summary>
    public static string HourInterval(int hours, int minute)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(hours, 1);
        return hours switch
        {
            1 => Hourly(minute),
            >= 24 => Daily(0, minute),
            _ => $"{Minute(minute)} */{hours} * * *",
        };
    }

    public static string Daily(int hour, int minute) => $"{Minute(minute)} {Hour(hour)} * * *";

    /// <summary>The cron text for a timetable, or null when it can't be expressed as one.</summary>
    public static string? FromRecurrence(RecurrenceSchedule recurrence)
    {
        ArgumentNullException.ThrowIfNull(recurrence);
        if (!recurrence.IsValid(out _))
        {
            return null;
        }

        int hour = recurrence.TimeOfDay.Hour;
        int minute = recurrence.TimeOfDay.Minute;
        int interval = recurrence.IntervalMinutes;

        return recurrence.Kind switch
        {
            RecurrenceKind.Interval => interval < 60 ? MinuteInterval(interval) : HourInterval(interval / 60, 0),
            RecurrenceKind.Daily => Daily(hour, minute),
            RecurrenceKind.Weekly => $"{minute} {hour} * * {string.Join(',', Enumerable.Range(0, 7).Where(d => recurrence.Days.HasFlag((RecurrenceDays)(1 << d))))}",
            RecurrenceKind.Monthly => $"{minute} {hour} {recurrence.DayOfMonth} * *",
            _ => null,
        };
    }

    // Lowest and highest value of each field; a sixth leading field holds seconds.
    private static readonly (int Low, int High)[] FiveFields = [(0, 59), (0, 23), (1, 31), (1, 12), (0, 7)];

    /// <summary>
    /// Whether the text has the shape of a cron expression: five fields (or six, seconds first),
    /// each a list of <c>*</c>, <c>?</c>, values, ranges or names, with optional <c>/step</c>, and
    /// numbers inside the field's range. Day forms such as <c>L</c>, <c>15W</c> or <c>5#2</c> pass unchecked.
    /// </summary>
    public static bool LooksValid(string? cron)
    {
        if (string.IsNullOrWhiteSpace(cron))
        {
            return false;
        }

        string[] fields = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (int Low, int High)[] ranges = fields.Length switch
        {
            5 => FiveFields,
            6 => [(0, 59), .. FiveFields],
            _ => [],
        };

        if (ranges.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < fields.Length; i++)
        {
            if (!fields[i].Split(',').All(item => ItemLooksValid(item, ranges[i].Low, ranges[i].High)))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ItemLooksValid(string item, int low, int high)
    {
        string[] stepParts = item.Split('/');
        if (stepParts.Length > 2 || (stepParts.Length == 2 && !(int.TryParse(stepParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int step) && step > 0)))
        {
            return false;
        }

        string range = stepParts[0];
        if (range is "*" or "?")
        {
            return true;
        }

        if (range.Length > 0 && range.All(c => char.IsAsciiLetterOrDigit(c) || c is '#') && range.Any(c => c is 'L' or 'W' or '#'))
        {
            return true;
        }

        string[] bounds = range.Split('-');
        return bounds.Length is 1 or 2 && bounds.All(bound => ValueLooksValid(bound, low, high));
    }

    private static bool ValueLooksValid(string value, int low, int high)
    {
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
        {
            return number >= low && number <= high;
        }

        // Month and weekday names: JAN..DEC, SUN..SAT.
        return value.Length == 3 && value.All(char.IsAsciiLetter);
    }

    private static int Minute(int minute)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(minute);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(minute, 59);
        return minute;
    }

    private static int Hour(int hour)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(hour);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(hour, 23);
        return hour;
    }
}
