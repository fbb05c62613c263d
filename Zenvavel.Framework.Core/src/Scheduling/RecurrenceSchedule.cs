namespace Zenvavel.Framework.Core.Scheduling;

/// <summary>
/// A timetable in the server's local time: every N minutes (from midnight), daily, on chosen
/// weekdays, or on a day of the month, at <see cref="TimeOfDay"/>. <see cref="CronExpressions.FromRecurrence"/>
/// turns it into the cron text the job scheduler runs.
/// </summary>
public sealed record RecurrenceSchedule
{
    /// <summary>The weekdays with their names, in the order of the Persian week.</summary>
    public static IReadOnlyList<(RecurrenceDays Day, string Name)> DayNames { get; } =
    [
        (RecurrenceDays.Saturday, "شنبه"),
        (RecurrenceDays.Sunday, "یکشنبه"),
        (RecurrenceDays.Monday, "دوشنبه"),
        (RecurrenceDays.Tuesday, "سه‌شنبه"),
        (RecurrenceDays.Wednesday, "چهارشنبه"),
        (RecurrenceDays.Thursday, "پنجشنبه"),
        (RecurrenceDays.Friday, "جمعه"),
    ];

    public RecurrenceKind Kind { get; init; } = RecurrenceKind.Daily;

    public int IntervalMinutes { get; init; } = 1440;

    public TimeOnly TimeOfDay { get; init; } = new(2, 0);

    public RecurrenceDays Days { get; init; } = RecurrenceDays.EveryDay;

    public int DayOfMonth { get; init; } = 1;

    /// <summary>
    /// Intervals must divide an hour (under 60 minutes) or a day (whole hours), so that every run
    /// is the same distance from the last; weekly needs a day; monthly a day from 1 to 31.
    /// </summary>
    public bool IsValid(out string? error)
    {
        error = Kind switch
        {
            RecurrenceKind.Interval when !IntervalFits(IntervalMinutes) =>
                "فاصلهٔ اجرا باید بخش‌پذیر بر یک ساعت (کمتر از ۶۰ دقیقه) یا بر یک روز (ساعت کامل) باشد.",
            RecurrenceKind.Weekly when (Days & RecurrenceDays.EveryDay) == RecurrenceDays.None =>
                "دست‌کم یک روز هفته را انتخاب کنید.",
            RecurrenceKind.Monthly when DayOfMonth is < 1 or > 31 =>
                "روز ماه باید بین ۱ و ۳۱ باشد.",
            RecurrenceKind.Interval or RecurrenceKind.Daily or RecurrenceKind.Weekly or RecurrenceKind.Monthly => null,
            _ => "نوع زمان‌بندی معتبر نیست.",
        };

        return error is null;
    }

    /// <summary>The first run strictly after <paramref name="after"/>, in UTC; null when the schedule is not valid.</summary>
    public DateTimeOffset? NextOccurrence(DateTimeOffset after) => NextOccurrence(after, TimeZoneInfo.Local);

    public DateTimeOffset? NextOccurrence(DateTimeOffset after, TimeZoneInfo timeZone)
    {
        if (!IsValid(out _))
        {
            return null;
        }

        DateTime local = TimeZoneInfo.ConvertTime(after, timeZone).DateTime;

        if (Kind == RecurrenceKind.Interval)
        {
            // Runs fall on multiples of the interval counted from local midnight.
            int step = IntervalMinutes >= 1440 ? 1440 : IntervalMinutes;
            int sinceMidnight = (int)local.TimeOfDay.TotalMinutes;
            DateTime next = local.Date.AddMinutes((sinceMidnight / step + 1) * step);
            return ToUtc(next, timeZone);
        }

        // Daily, weekly and monthly runs fall at TimeOfDay on a matching date; two months ahead
        // always holds one (a day 31 skips shorter months).
        for (DateTime day = local.Date; day <= local.Date.AddDays(62); day = day.AddDays(1))
        {
            DateTime candidate = day.Add(TimeOfDay.ToTimeSpan());
            if (candidate > local && Matches(day))
            {
                return ToUtc(candidate, timeZone);
            }
        }

        return null;
    }

    /// <summary>A short Persian description, e.g. "روزانه ساعت 02:00".</summary>
    public string Describe()
    {
        string time = TimeOfDay.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return Kind switch
        {
            RecurrenceKind.Interval when IntervalMinutes % 60 == 0 => $"هر {IntervalMinutes / 60} ساعت",
            RecurrenceKind.Interval => $"هر {IntervalMinutes} دقیقه",
            RecurrenceKind.Daily => $"روزانه ساعت {time}",
            RecurrenceKind.Weekly => $"هفتگی ({string.Join("، ", DayNames.Where(d => Days.HasFlag(d.Day)).Select(d => d.Name))}) ساعت {time}",
            RecurrenceKind.Monthly => $"ماهانه روز {DayOfMonth} ساعت {time}",
            _ => Kind.ToString(),
        };
    }

    internal static bool IntervalFits(int minutes)
        => minutes is > 0 and < 60 ? 60 % minutes == 0 : minutes % 60 == 0 && minutes / 60 is > 0 and <= 24 && 24 % (minutes / 60) == 0;

    private bool Matches(DateTime day) => Kind switch
    {
        RecurrenceKind.Daily => true,
        RecurrenceKind.Weekly => Days.HasFlag((RecurrenceDays)(1 << (int)day.DayOfWeek)),
        RecurrenceKind.Monthly => day.Day == DayOfMonth,
        _ => false,
    };

    private static DateTimeOffset ToUtc(DateTime local, TimeZoneInfo timeZone)
    {
        // A local time skipped by a clock change moves forward by the gap.
        while (timeZone.IsInvalidTime(local))
        {
            local = local.AddMinutes(1);
        }

        return new DateTimeOffset(local, timeZone.GetUtcOffset(local)).ToUniversalTime();
    }
}
