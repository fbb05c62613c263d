namespace Zenvavel.Framework.Core.Events;

/// <summary>Publishes events to their handlers.</summary>
public interface IEventPublisher
{
    Task PublishAsync(IEvent @event, CancellationToken cancellationToken = default);
}
