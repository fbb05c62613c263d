namespace Zenvavel.Framework.Core.Scheduling;

/// <summary>Days of the week a weekly schedule runs on; bit n is cron day n (Sunday = 0).</summary>
[Flags]
public enum RecurrenceDays
{
    None = 0,
    Sunday = 1,
    Monday = 2,
    Tuesday = 4,
    Wednesday = 8,
    Thursday = 16,
    Friday = 32,
    Saturday = 64,
    EveryDay = Sunday | Monday | Tuesday | Wednesday | Thursday | Friday | Saturday,
}
