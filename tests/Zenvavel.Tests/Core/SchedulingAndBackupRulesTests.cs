/*
 * Checks the scheduling, backup path and maintenance rules. CronExpressions builds five-field cron
 * text, checks cron text loosely and turns a RecurrenceSchedule into cron where it can.
 * RecurrenceSchedule validates itself and computes its next run in a given time zone. BackupPaths
 * normalizes archive entry names and resolves them under a root, and MaintenancePolicy reports
 * which mode is in force at a given instant.
 */
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Scheduling;

namespace Zenvavel.Tests.Core;

public sealed class SchedulingAndBackupRulesTests
{
    [Fact]
    public void Cron_builders_write_five_field_text_the_checker_accepts()
    {
        Assert.Equal("35 * * * *", CronExpressions.Hourly(35));
        Assert.Equal("0 */6 * * *", CronExpressions.HourInterval(6, 0));
        Assert.Equal("0 0 * * *", CronExpressions.HourInterval(24, 0));
        Assert.Equal("*/15 * * * *", CronExpressions.MinuteInterval(15));
        Assert.Equal("10 4 * * *", CronExpressions.Daily(4, 10));
        // LooksValid also accepts six-field text, L and ? markers, day-name ranges and a date that
        // never occurs, such as 31 February. It refuses wrong field counts, out-of-range minutes
        // or hours, a zero step, day 0 and malformed ranges.
        Assert.All(
            new[] { CronExpressions.EveryMinute(), CronExpressions.Hourly(0), "0 0 31 2 *", "0 30 2 * * MON-FRI", "0 12 L * ?" },
            cron => Assert.True(CronExpressions.LooksValid(cron), cron));
        Assert.All(
            new[] { "", "* * * *", "60 * * * *", "0 24 * * *", "*/0 * * * *", "0 0 0 * *", "a-b-c * * * *" },
            cron => Assert.False(CronExpressions.LooksValid(cron), cron));
        // Daily throws for hour 24 instead of returning text.
        Assert.Throws<ArgumentOutOfRangeException>(() => CronExpressions.Daily(24, 0));
    }

    [Fact]
    public void Recurrences_become_cron_only_when_every_run_is_evenly_spaced()
    {
        var weekly = new RecurrenceSchedule { Kind = RecurrenceKind.Weekly, TimeOfDay = new TimeOnly(2, 30), Days = RecurrenceDays.Saturday | RecurrenceDays.Monday };
        // Weekday flags come out as cron numbers in ascending order (Monday 1, Saturday 6),
        // whatever order they were combined in.
        Assert.Equal("30 2 * * 1,6", CronExpressions.FromRecurrence(weekly));
        // 120 minutes divides the day evenly and becomes every two hours. 90 minutes does not, so
        // that schedule is invalid with an error message and yields no cron.
        Assert.Equal("0 */2 * * *", CronExpressions.FromRecurrence(new RecurrenceSchedule { Kind = RecurrenceKind.Interval, IntervalMinutes = 120 }));
        Assert.Equal("0 3 15 * *", CronExpressions.FromRecurrence(new RecurrenceSchedule { Kind = RecurrenceKind.Monthly, DayOfMonth = 15, TimeOfDay = new TimeOnly(3, 0) }));

        var uneven = new RecurrenceSchedule { Kind = RecurrenceKind.Interval, IntervalMinutes = 90 };
        Assert.False(uneven.IsValid(out var error));
        Assert.NotNull(error);
        Assert.Null(CronExpressions.FromRecurrence(uneven));
        // A weekly schedule with no days selected is invalid.
        Assert.False(new RecurrenceSchedule { Kind = RecurrenceKind.Weekly, Days = RecurrenceDays.None }.IsValid(out _));
    }

    [Fact]
    public void Next_occurrence_is_the_first_matching_time_after_the_instant()
    {
        var utc = TimeZoneInfo.Utc;
        var from = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero); // a Monday
        var daily = new RecurrenceSchedule { Kind = RecurrenceKind.Daily, TimeOfDay = new TimeOnly(2, 0) };
        // From 10:00 on the Monday, 02:00 has already passed, so the next daily run falls on the
        // following day. The search is strictly after the instant, which is why a Monday 10:00
        // weekly schedule jumps a full week.
        Assert.Equal(new DateTimeOffset(2026, 3, 3, 2, 0, 0, TimeSpan.Zero), daily.NextOccurrence(from, utc));

        var weekly = new RecurrenceSchedule { Kind = RecurrenceKind.Weekly, TimeOfDay = new TimeOnly(10, 0), Days = RecurrenceDays.Monday };
        Assert.Equal(from.AddDays(7), weekly.NextOccurrence(from, utc));

        // Day 31 lands on 31 March because March has 31 days. The interval case expects 10:15 when
        // starting from 10:00.
        var monthly = new RecurrenceSchedule { Kind = RecurrenceKind.Monthly, DayOfMonth = 31, TimeOfDay = new TimeOnly(0, 0) };
        Assert.Equal(new DateTimeOffset(2026, 3, 31, 0, 0, 0, TimeSpan.Zero), monthly.NextOccurrence(from, utc));

        var interval = new RecurrenceSchedule { Kind = RecurrenceKind.Interval, IntervalMinutes = 15 };
        Assert.Equal(from.AddMinutes(15), interval.NextOccurrence(from, utc));
    }

    /// <summary>
    /// Backslashes become forward slashes, and "." segments and doubled slashes disappear.
    /// </summary>
    [Theory]
    [InlineData("plugins\\Blog/./a.dll", "plugins/Blog/a.dll")]
    [InlineData("storage//2026/x.png", "storage/2026/x.png")]
    public void Archive_paths_normalize_to_forward_slashes(string path, string expected)
    {
        Assert.True(BackupPaths.TryNormalize(path, out var normalized, out _));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Parent escapes, rooted paths, drive-letter paths and empty names are refused with an error,
    /// and ResolveInside throws InvalidDataException for the same inputs.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("a/../../b")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/x")]
    [InlineData("")]
    public void Archive_paths_that_could_leave_their_root_are_refused(string path)
    {
        Assert.False(BackupPaths.TryNormalize(path, out _, out var error));
        Assert.NotNull(error);
        Assert.Throws<InvalidDataException>(() => BackupPaths.ResolveInside(Path.GetTempPath(), path));
    }

    [Fact]
    public void Resolved_archive_paths_stay_under_the_root()
    {
        var root = Path.Combine(Path.GetTempPath(), "zv-root");
        // A trailing separator on the root does not change the result, and the entry is combined
        // under the root using platform separators.
        Assert.Equal(Path.Combine(root, "a", "b.txt"), BackupPaths.ResolveInside(root + Path.DirectorySeparatorChar, "a/b.txt"));
    }

    [Fact]
    public void Maintenance_holds_only_inside_its_window()
    {
        var start = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        var policy = new MaintenancePolicy { Mode = MaintenanceMode.Maintenance, StartsAtUtc = start, EndsAtUtc = start.AddHours(2) };

        // The window includes its start and excludes its end, and the mode is Off outside it. A
        // ComingSoon policy with no window holds, while Disabled is neither configured nor active.
        Assert.Equal(MaintenanceMode.Off, policy.EffectiveModeAt(start.AddMinutes(-1)));
        Assert.Equal(MaintenanceMode.Maintenance, policy.EffectiveModeAt(start));
        Assert.Equal(MaintenanceMode.Off, policy.EffectiveModeAt(start.AddHours(2)));
        Assert.True(new MaintenancePolicy { Mode = MaintenanceMode.ComingSoon }.IsHoldingAt(start));
        Assert.Equal(MaintenanceMode.Off, MaintenancePolicy.Disabled.EffectiveModeAt(start));
        Assert.False(MaintenancePolicy.Disabled.IsConfigured);
    }
}
