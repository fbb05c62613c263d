namespace Zenvavel.Framework.Web.Logging;

/// <summary>Settings of the system-log pipeline, section <c>Zenvavel:SystemLog</c>.</summary>
public sealed class SystemLogOptions
{
    public const string SectionName = "Zenvavel:SystemLog";

    /// <summary>Entries held before the oldest are dropped.</summary>
    public int QueueCapacity { get; set; } = 10_000;

    /// <summary>Entries written per store call.</summary>
    public int BatchSize { get; set; } = 200;

    /// <summary>The pause before each drain of the queue.</summary>
    public int FlushIntervalMilliseconds { get; set; } = 1_000;
}
