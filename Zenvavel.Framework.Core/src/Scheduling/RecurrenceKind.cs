namespace Zenvavel.Framework.Core.Scheduling;

/// <summary>How a <see cref="RecurrenceSchedule"/> repeats.</summary>
public enum RecurrenceKind
{
    /// <summary>Every <see cref="RecurrenceSchedule.IntervalMinutes"/>, counted from midnight.</summary>
    Interval,
    Daily,
    Weekly,
    Monthly,
}
