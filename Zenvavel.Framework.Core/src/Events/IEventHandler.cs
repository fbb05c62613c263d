namespace Zenvavel.Framework.Core.Events;

/// <summary>Handles published events of type <typeparamref name="TEvent"/> (and of types derived from it).</summary>
public interface IEventHandler<in TEvent>
    where TEvent : IEvent
{
    Task HandleAsync(TEvent @event, CancellationToken cancellationToken = default);
}
