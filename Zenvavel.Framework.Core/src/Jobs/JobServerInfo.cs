namespace Zenvavel.Framework.Core.Jobs;

public sealed record JobServerInfo
{
    /// <summary>
    /// Name is required; the heartbeat time may be null.
    /// </summary>
    public required string Name { get; init; }

    public int WorkerCount { get; init; }

    public IReadOnlyList<string> Queues { get; init; } = [];

    public DateTimeOffset StartedAtUtc { get; init; }

    public DateTimeOffset? HeartbeatUtc { get; init; }
}
