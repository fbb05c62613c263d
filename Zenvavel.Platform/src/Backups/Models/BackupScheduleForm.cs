/*
 * Holds the editable fields of a backup schedule, with data-annotation limits on name, interval,
 * day of month, retention and email. From copies a stored schedule into the form, showing its
 * minutes-of-day as "HH:mm" and its day flags as names, and leaves the passphrase blank.
 * ToRecurrence goes the other way: it parses those strings back into a RecurrenceSchedule and
 * falls back to 02:00 and every day when they are unusable.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Scheduling;
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Models;

/// <summary>Form model for creating or editing a <see cref="BackupSchedule"/>.</summary>
public sealed class BackupScheduleForm
{
    /// <summary>
    /// Null while the schedule is unsaved; the edit view model reads this for IsNew.
    /// </summary>
    public Guid? Id { get; set; }

    [Required(ErrorMessage = "نام زمان‌بندی را وارد کنید.")]
    [StringLength(128, ErrorMessage = "نام نباید بیشتر از ۱۲۸ نویسه باشد.")]
    [Display(Name = "نام")]
    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public string[] Segments { get; set; } = ["database"];

    public BackupKind Kind { get; set; } = BackupKind.Database;

    public DatabaseBackupFormat Format { get; set; } = DatabaseBackupFormat.NativeCompressed;

    public string[] Tables { get; set; } = [];

    public bool ExcludeLogTables { get; set; }

    /// <summary>Compression codec name.</summary>
    public string? Compression { get; set; }

    public RecurrenceKind RecurrenceKind { get; set; } = RecurrenceKind.Daily;

    /// <summary>
    /// The allowed range runs from 15 minutes to 1,051,200 minutes (730 days); the default 1440 is
    /// one day.
    /// </summary>
    [Range(15, 1_051_200)]
    public int IntervalMinutes { get; set; } = 1440;

    /// <summary>Time of day as <c>"HH:mm"</c>.</summary>
    public string TimeOfDay { get; set; } = "02:00";

    /// <summary>
    /// RecurrenceDays member names, matched case-insensitively by ToDays.
    /// </summary>
    public string[] Days { get; set; } = [];

    [Range(1, 31)]
    public int DayOfMonth { get; set; } = 1;

    [Range(0, 500)]
    public int RetentionCount { get; set; } = 7;

    public bool NotifyOnFailure { get; set; } = true;

    [EmailAddress(ErrorMessage = "ایمیل معتبر نیست.")]
    [StringLength(256)]
    public string? NotifyEmail { get; set; }

    /// <summary>
    /// The archive passphrase. Empty on an existing schedule keeps the stored one — it is never
    /// pre-filled into the form.
    /// </summary>
    public string? Passphrase { get; set; }

    /// <summary>Lets the administrator remove a stored passphrase on purpose.</summary>
    public bool ClearPassphrase { get; set; }

    public int TimeOfDayMinutes()
    {
        // A null TimeOfDay becomes empty and yields one part, so it takes the fallback; e.g.
        // "07:30" gives 450, while "7" or "24:00" gives 120.
        string[] parts = PersianDate.ToAsciiDigits(TimeOfDay ?? string.Empty).Split(':');
        if (parts.Length == 2
            && int.TryParse(parts[0], out int hours)
            && int.TryParse(parts[1], out int minutes)
            && hours is >= 0 and < 24
            && minutes is >= 0 and < 60)
        {
            return hours * 60 + minutes;
        }

        // 120 minutes is 02:00, the same as the TimeOfDay default.
        return 2 * 60;
    }

    public RecurrenceDays ToDays()
    {
        RecurrenceDays days = RecurrenceDays.None;
        foreach (string day in Days)
        {
            // Unparsable names are skipped; parsed flags are OR-ed together.
            if (Enum.TryParse(day, ignoreCase: true, out RecurrenceDays parsed))
            {
                days |= parsed;
            }
        }

        // An empty or wholly unparsable list means every day, never None.
        return days == RecurrenceDays.None ? RecurrenceDays.EveryDay : days;
    }

    /// <summary>
    /// Model-validation ranges are not re-checked here; e.g. 450 minutes becomes TimeOnly 07:30.
    /// </summary>
    public RecurrenceSchedule ToRecurrence() => new()
    {
        Kind = RecurrenceKind,
        IntervalMinutes = IntervalMinutes,
        TimeOfDay = new TimeOnly(TimeOfDayMinutes() / 60, TimeOfDayMinutes() % 60),
        Days = ToDays(),
        DayOfMonth = DayOfMonth,
    };

    public static BackupScheduleForm From(BackupSchedule schedule)
    {
        // Passphrase and ClearPassphrase keep their defaults, so a stored passphrase never reaches
        // the form.
        ArgumentNullException.ThrowIfNull(schedule);

        // Minutes-of-day are shown zero-padded (450 → "07:30"), and Days lists only the DayNames
        // entries whose flag is set.
        return new BackupScheduleForm
        {
            Id = schedule.Id,
            Name = schedule.Name,
            IsEnabled = schedule.IsEnabled,
            Kind = schedule.Kind,
            Segments = [.. schedule.SegmentIds],
            Format = schedule.Format,
            Tables = [.. schedule.TableNames],
            ExcludeLogTables = schedule.ExcludeLogTables,
            Compression = schedule.Compression,
            RecurrenceKind = schedule.RecurrenceKind,
            IntervalMinutes = schedule.IntervalMinutes,
            TimeOfDay = $"{schedule.TimeOfDayMinutes / 60:00}:{schedule.TimeOfDayMinutes % 60:00}",
            Days = [.. RecurrenceSchedule.DayNames.Where(day => schedule.Days.HasFlag(day.Day)).Select(day => day.Day.ToString())],
            DayOfMonth = schedule.DayOfMonth,
            RetentionCount = schedule.RetentionCount,
            NotifyOnFailure = schedule.NotifyOnFailure,
            NotifyEmail = schedule.NotifyEmail,
        };
    }
}
