using Microsoft.EntityFrameworkCore.Diagnostics;
using Zenvavel.Framework.Infrastructure.Events;

namespace Zenvavel.Framework.Infrastructure.Data.Interceptors;

/// <summary>
/// Holds the events published while a save runs and hands them to the scope's
/// <see cref="EventPublisher"/> once the save has succeeded; a failed save drops them.
/// </summary>
public sealed class DomainEventDispatchInterceptor(EventPublisher publisher) : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        publisher.BeginSave();
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        publisher.BeginSave();
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        publisher.EndSaveAsync(succeeded: true).GetAwaiter().GetResult();
        return base.SavedChanges(eventData, result);
    }

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        await publisher.EndSaveAsync(succeeded: true, cancellationToken).ConfigureAwait(false);
        return await base.SavedChangesAsync(eventData, result, cancellationToken).ConfigureAwait(false);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        publisher.EndSaveAsync(succeeded: false).GetAwaiter().GetResult();
        base.SaveChangesFailed(eventData);
    }

    public override async Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        await publisher.EndSaveAsync(succeeded: false, cancellationToken).ConfigureAwait(false);
        await base.SaveChangesFailedAsync(eventData, cancellationToken).ConfigureAwait(false);
    }

    public override void SaveChangesCanceled(DbContextEventData eventData)
    {
        publisher.EndSaveAsync(succeeded: false).GetAwaiter().GetResult();
        base.SaveChangesCanceled(eventData);
    }

    public override async Task SaveChangesCanceledAsync(DbContextEventData eventData, CancellationToken cancellationToken = default)
    {
        await publisher.EndSaveAsync(succeeded: false, cancellationToken).ConfigureAwait(false);
        await base.SaveChangesCanceledAsync(eventData, cancellationToken).ConfigureAwait(false);
    }
}
