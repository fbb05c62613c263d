using Zenvavel.Framework.Core.Events;

namespace Zenvavel.Framework.Infrastructure.Events;

/// <summary>
/// Publishes events to every registered <see cref="IEventHandler{TEvent}"/> of the event's type or
/// of a type it derives from. While a save of this scope's context is in flight, published events
/// are held and delivered once the save has succeeded (dropped if it fails), so handlers never see
/// a change that did not reach the database. A failing handler is logged and the others still run.
/// </summary>
public sealed class EventPublisher(IServiceProvider services, ILogger<EventPublisher> logger)
    : IEventPublisher, IDomainEventDispatcher
{
    private readonly List<IEvent> _pending = [];
    private int _savesInFlight;

    public Task PublishAsync(IEvent @event, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(@event);
        if (_savesInFlight > 0)
        {
            _pending.Add(@event);
            return Task.CompletedTask;
        }

        return DispatchAsync(@event, cancellationToken);
    }

    /// <summary>Called as a save starts: events published from now on wait for it.</summary>
    public void BeginSave() => _savesInFlight++;

    /// <summary>Called when the save ended: on success the held events are delivered, in order; on failure they are dropped.</summary>
    public async Task EndSaveAsync(bool succeeded, CancellationToken cancellationToken = default)
    {
        if (_savesInFlight > 0)
        {
            _savesInFlight--;
        }

        if (_savesInFlight > 0)
        {
            return;
        }

        var held = _pending.ToArray();
        _pending.Clear();
        if (!succeeded)
        {
            return;
        }

        foreach (var @event in held)
        {
            await DispatchAsync(@event, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DispatchAsync(IEvent @event, CancellationToken cancellationToken)
    {
        foreach (var (handler, eventType) in ResolveHandlers(@event.GetType()))
        {
            try
            {
                var method = typeof(IEventHandler<>).MakeGenericType(eventType).GetMethod(nameof(IEventHandler<IEvent>.HandleAsync))!;
                await ((Task)method.Invoke(handler, [@event, cancellationToken])!).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Event handler {Handler} failed for {Event}.", handler.GetType().FullName, @event.GetType().Name);
            }
        }
    }

    private IEnumerable<(object Handler, Type EventType)> ResolveHandlers(Type eventType)
    {
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var types = new List<Type>();
        for (var type = eventType; type is not null && typeof(IEvent).IsAssignableFrom(type); type = type.BaseType)
        {
            types.Add(type);
        }

        types.AddRange(eventType.GetInterfaces().Where(type => typeof(IEvent).IsAssignableFrom(type)));
        foreach (var type in types)
        {
            foreach (var handler in services.GetServices(typeof(IEventHandler<>).MakeGenericType(type)))
            {
                if (handler is not null && seen.Add(handler))
                {
                    yield return (handler, type);
                }
            }
        }
    }
}
