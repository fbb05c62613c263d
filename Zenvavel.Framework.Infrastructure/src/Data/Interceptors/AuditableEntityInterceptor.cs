using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Data.Interceptors;

/// <summary>
/// Stamps <see cref="IAuditable"/> entities as they are saved: an added entity gets its creation
/// time and creator unless already set, a modified one its modification time and modifier (the current user, or none).
/// </summary>
public sealed class AuditableEntityInterceptor(IClock clock, ICurrentUser currentUser) : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void Stamp(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        var now = clock.UtcNow;
        var userId = currentUser.IsAuthenticated ? currentUser.UserId : null;
        foreach (var entry in context.ChangeTracker.Entries<IAuditable>())
        {
            if (entry.State == EntityState.Added)
            {
                if (entry.Entity.CreatedOnUtc == default)
                {
                    entry.Entity.CreatedOnUtc = now;
                }

                entry.Entity.CreatedById ??= userId;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Entity.ModifiedOnUtc = now;
                entry.Entity.ModifiedById = userId;
            }
        }
    }
}
