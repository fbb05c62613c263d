namespace Zenvavel.Framework.Core.Sms;

/// <summary>How urgently a message goes out, and so which job queue carries it.</summary>
public enum SmsPriority
{
    /// <summary>Campaign traffic: yields to every other message.</summary>
    Bulk = -1,

    Normal = 0,

    /// <summary>Transactional messages to one person: ahead of campaigns.</summary>
    High = 1,

    /// <summary>Codes and resets: skips quiet hours and ages out when it can no longer help.</summary>
    Critical = 2
}
