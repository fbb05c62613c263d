namespace Zenvavel.Framework.Core.Jobs;

/// <summary>The job queues, in the order a server takes work from them.</summary>
public static class JobQueues
{
    public const string Critical = "critical";

    public const string Default = "default";

    public const string Sms = "sms";

    public const string Low = "low";

    public static IReadOnlyList<string> All { get; } = [Critical, Default, Sms, Low];

    /// <summary>Job stores take lower-case queue names: trims and lower-cases; blank gives <see cref="Default"/>.</summary>
    public static string Normalize(string? queue)
        => string.IsNullOrWhiteSpace(queue) ? Default : queue.Trim().ToLowerInvariant();
}
