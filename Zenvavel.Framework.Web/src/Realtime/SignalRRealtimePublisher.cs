using Zenvavel.Framework.Core.Realtime;

using Microsoft.AspNetCore.SignalR;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>Publishes realtime events to the SignalR group named by the channel.</summary>
/// <remarks>
/// The publisher is a thin wrapper on purpose: a module that injects <see cref="IRealtimePublisher"/>
/// never touches SignalR itself. Swapping the transport means replacing this one class, not chasing
/// call sites.
/// </remarks>
internal sealed class SignalRRealtimePublisher : IRealtimePublisher
{
    private readonly IHubContext<ZenvavelHub> _hub;

    public SignalRRealtimePublisher(IHubContext<ZenvavelHub> hub)
    {
        _hub = hub;
    }

    /// <inheritdoc />
    public Task PublishAsync(
        string channel,
        string eventName,
        object? payload,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace event name is refused before the channel is checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);

        // The channel string is also the SignalR group name, so an invalid name is rejected before
        // any send.
        if (!RealtimeChannelName.IsValid(channel))
        {
            // A publisher that could not name its target would silently reach nobody; refuse the call
            // at the edge instead.
            throw new ArgumentException($"'{channel}' is not a legal realtime channel name.", nameof(channel));
        }

        // At is stamped when the message is published, not when a client receives it.
        var envelope = new RealtimeEnvelope
        {
            Channel = channel,
            Event = eventName,
            Data = payload,
            At = DateTimeOffset.UtcNow,
        };

        // Every event goes out under the single client method name "zenvavel.event"; clients tell
        // events apart by the Event field in the envelope.
        return _hub.Clients.Group(channel).SendAsync(
            "zenvavel.event",
            envelope,
            cancellationToken);
    }
}
