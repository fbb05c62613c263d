using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Core.Sms;

public static class SmsPriorities
{
    /// <summary>
    /// The job queue a message of this priority is sent from: critical messages share the critical
    /// queue, bulk the low one, and the rest the SMS queue.
    /// </summary>
    public static string ToQueue(SmsPriority priority) => priority switch
    {
        SmsPriority.Critical => JobQueues.Critical,
        SmsPriority.Bulk => JobQueues.Low,
        _ => JobQueues.Sms
    };
}
