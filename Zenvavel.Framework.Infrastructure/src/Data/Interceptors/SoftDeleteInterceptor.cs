using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Data.Interceptors;

/// <summary>
/// Implements the platform's soft-delete convention: any <see cref="ISoftDelete"/> entity is
/// never physically removed — a Deleted save becomes an Update that flips
/// <see cref="ISoftDelete.IsDeleted"/>.
///
/// It works on the tracked entries of the context being saved.
/// Hard deletes remain possible via <c>ExecuteDeleteAsync</c>.
/// </summary>
public sealed class SoftDeleteInterceptor(IClock clock) : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        ConvertDeletes(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        ConvertDeletes(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void ConvertDeletes(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        // Materialise first: flipping a Deleted entry to Modified mutates the collection
        // the ChangeTracker is iterating.
        foreach (var entry in context.ChangeTracker.Entries<ISoftDelete>()
                                    .Where(delete => delete.State == EntityState.Deleted)
                                    .ToList())
        {
            // Setting the state to Modified marks every property as modified, so the whole row is
            // written back along with the deletion flag.
            entry.State = EntityState.Modified;
            entry.Entity.IsDeleted = true;
            // The clock is read once per entry, so rows in one save may get slightly different
            // times.
            entry.Entity.DeletedOnUtc = clock.UtcNow;
            // Without this, owned dependents would still be removed, because EF marks them Deleted
            // along with the owner.
            RestoreOwnedDependents(entry);
        }
    }

    /// <summary>
    /// A Deleted owner is physically removed by EF along with its owned dependents.
    /// Restoring those dependents to Modified keeps them with the soft-deleted owner —
    /// a reference's target and a collection's current entries alike.
    /// </summary>
    private static void RestoreOwnedDependents(EntityEntry owner)
    {
        foreach (var navigation in owner.Navigations)
        {
            // Non-owned navigations are left alone. A related entity is soft-deleted only through
            // its own Deleted entry.
            if (!navigation.Metadata.TargetEntityType.IsOwned())
            {
                continue;
            }

            if (navigation is ReferenceEntry reference)
            {
                Restore(reference.TargetEntry);
            }
            else if (navigation is CollectionEntry collection)
            {
                var current = collection.CurrentValue;
                // A null collection has no members to restore.
                if (current is null)
                {
                    continue;
                }
                foreach (var member in current)
                {
                    Restore(owner.Context.Entry(member));
                }
            }
        }
    }

    private static void Restore(EntityEntry? dependent)
    {
        // Only Deleted dependents are restored. The state changes before recursing, so each entry
        // is visited once and nested owned types are reached too.
        if (dependent is null || dependent.State != EntityState.Deleted)
        {
            return;
        }
        dependent.State = EntityState.Modified;
        RestoreOwnedDependents(dependent);
    }
}
