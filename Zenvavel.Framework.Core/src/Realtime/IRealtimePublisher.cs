namespace Zenvavel.Framework.Core.Realtime;

/// <summary>Sends an event to every connection subscribed to a channel.</summary>
public interface IRealtimePublisher
{
    /// <exception cref="ArgumentException">The channel is not a legal channel name or the event name is blank.</exception>
    Task PublishAsync(string channel, string eventName, object? payload, CancellationToken cancellationToken = default);
}
