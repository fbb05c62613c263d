using Zenvavel.Framework.Core.Realtime;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>Publish that discards the update when realtime transport is disabled.</summary>
/// <remarks>
/// Some hosts register realtime as off (network isolation, transport not reachable). Without a binding for
/// <see cref="IRealtimePublisher"/>, every constructor that takes it would throw at resolution. This type
/// keeps publishes side-effect-free while still validating arguments like the networked implementation.
/// </remarks>
internal sealed class NullRealtimePublisher : IRealtimePublisher
{
    /// <inheritdoc />
    public Task PublishAsync(
        string channel,
        string eventName,
        object? payload,
        CancellationToken cancellationToken = default)
    {
        // The same checks as SignalRRealtimePublisher run here, so a bad call fails even while
        // realtime is off.
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);

        if (!RealtimeChannelName.IsValid(channel))
        {
            throw new ArgumentException($"'{channel}' is not a legal realtime channel name.", nameof(channel));
        }

        // Completes synchronously with no send, because there is no transport to reach.
        return Task.CompletedTask;
    }
}
