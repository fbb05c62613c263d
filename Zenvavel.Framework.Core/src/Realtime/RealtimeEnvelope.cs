namespace Zenvavel.Framework.Core.Realtime;

/// <summary>What a client receives for every event; clients tell events apart by Event.</summary>
public sealed record RealtimeEnvelope
{
    public required string Channel { get; init; }

    public required string Event { get; init; }

    public object? Data { get; init; }

    /// <summary>When the event was published.</summary>
    public DateTimeOffset At { get; init; }
}
