/*
 * Before EF Core writes a save, the interceptor scans every tracked entry and turns each audited
 * change into an EntityAuditLog row on the same context, so the rows go out with that save.
 * Entries are skipped if they are themselves audit types or if the plan cache has no plan for
 * their type. Each remaining change is classed as a create, delete, soft delete, restore or edit.
 * Its non-key properties become old/new pairs, masked or truncated as needed and serialized to
 * JSON. User, request and timestamp values are read from the injected services when the save
 * happens.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Auditing;

/// <summary>
/// Watches tracked entities at save time and serializes their changes into
/// <see cref="EntityAuditLog"/> rows, written in the same transaction as the data.
/// </summary>
public sealed class EntityAuditInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// GetPlan returns null for types that are not audited, and such entries are skipped. A plan
    /// supplies the ignored and masked property names and the origin.
    /// </summary>
    private AuditPlanCache _planCache;

    private IClock _clock;

    private ICurrentUser _currentUser;

    private IAuditContext _auditContext;

    /// <summary>
    /// Longer values are cut to this many characters. A 5000-character string keeps only its first
    /// 4000.
    /// </summary>
    private const int MaxValueLength = 4000;

    public EntityAuditInterceptor(
        AuditPlanCache planCache,
        IClock clock,
        ICurrentUser currentUser,
        IAuditContext auditContext)
    {
        _planCache = planCache;
        _clock = clock;
        _currentUser = currentUser;
        _auditContext = auditContext;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // The logs are added before the base call, so they are already tracked when the save goes
        // ahead and are written with it.
        WriteAuditLogs(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        WriteAuditLogs(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void WriteAuditLogs(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        var logs = new List<EntityAuditLog>();

        // Logs are collected in a list and added only after this loop, because adding to the
        // context while enumerating its change tracker would alter the sequence being read.
        foreach (var entry in context.ChangeTracker.Entries())
        {
            // Never audit the audit tables themselves — that would recurse.
            if (entry.Entity is EntityAuditLog or ActivityLog)
            {
                continue;
            }

            var plan = _planCache.GetPlan(entry.Entity.GetType());
            if (plan is null)
            {
                continue;
            }

            // Null means the entry is Unchanged or Detached, so there is nothing to record.
            var action = ResolveAction(entry);
            if (action is null)
            {
                continue;
            }

            var changes = BuildChanges(entry, plan, action.Value);

            // Edits that only touched unaudited properties produce no meaningful
            // diff — skip rather than log noise. Creates and deletes always record,
            // even with no column data.
            if (action is AuditAction.Modified or AuditAction.Restored && changes.Count == 0)
            {
                continue;
            }

            logs.Add(new EntityAuditLog
            {
                EntityType = entry.Entity.GetType().Name,
                EntityId = GetPrimaryKey(entry),
                Action = action.Value.ToString(),
                Changes = JsonSerializer.Serialize(changes),
                Origin = plan.Origin,
                UserId = _currentUser.UserId,
                UserName = _currentUser.UserName,
                IpAddress = _auditContext.IpAddress,
                UserAgent = _auditContext.UserAgent,
                CorrelationId = _auditContext.CorrelationId,
                CreatedOnUtc = _clock.UtcNow
            });
        }

        if (logs.Count > 0)
        {
            context.Set<EntityAuditLog>().AddRange(logs);
        }
    }

    /// <summary>
    /// Hard deletes map straight to Deleted. Modified entries go through the soft-delete check, so
    /// flipping IsDeleted is logged as Deleted or Restored instead of Modified.
    /// </summary>
    private static AuditAction? ResolveAction(EntityEntry entry) => entry.State switch
    {
        EntityState.Added => AuditAction.Created,
        EntityState.Deleted => AuditAction.Deleted,
        EntityState.Modified => ResolveSoftDeleteAction(entry),
        _ => null
    };

    private static AuditAction ResolveSoftDeleteAction(EntityEntry entry)
    {
        if (entry.Entity is not ISoftDelete)
        {
            return AuditAction.Modified;
        }

        // Distinguish soft-delete / restore from an ordinary edit.
        var deletedProperty = entry.Property(nameof(ISoftDelete.IsDeleted));
        // `is true` treats a null or non-bool value as false. A null original followed by a true
        // current value therefore counts as a soft delete.
        var wasDeleted = deletedProperty.OriginalValue is true;
        var isDeleted = deletedProperty.CurrentValue is true;

        if (!wasDeleted && isDeleted)
        {
            return AuditAction.Deleted;
        }

        if (wasDeleted && !isDeleted)
        {
            return AuditAction.Restored;
        }

        return AuditAction.Modified;
    }

    private static List<PropertyChange> BuildChanges(EntityEntry entry, AuditPlan plan, AuditAction action)
    {
        var changes = new List<PropertyChange>();
        foreach (var property in entry.Properties)
        {
            var name = property.Metadata.Name;
            // Key columns are left out because EntityId already carries them.
            if (property.Metadata.IsPrimaryKey() || plan.IgnoredProperties.Contains(name))
            {
                continue;
            }

            var masked = plan.MaskedProperties.Contains(name);
            switch (action)
            {
                case AuditAction.Created:
                    // Creates record every non-ignored property with a null Old. Deletes, soft
                    // deletes included, record the original values with a null New.
                    changes.Add(new PropertyChange(name, null, Format(property.CurrentValue, masked)));
                    break;
                case AuditAction.Deleted:
                    changes.Add(new PropertyChange(name, Format(property.OriginalValue, masked), null));
                    break;
                case AuditAction.Modified:
                case AuditAction.Restored:
                    // Only record properties that actually changed.
                    if (property.IsModified && !Equals(property.OriginalValue, property.CurrentValue))
                    {
                        changes.Add(new PropertyChange(
                            name,
                            Format(property.OriginalValue, masked),
                            Format(property.CurrentValue, masked)));
                    }

                    break;
            }
        }

        return changes;
    }

    private static string GetPrimaryKey(EntityEntry entry)
    {
        var key = entry.Metadata.FindPrimaryKey();
        if (key is null)
        {
            return string.Empty;
        }

        // Composite keys are joined with commas in key order, so (5, "A") gives "5,A". A null key
        // part leaves an empty slot.
        return string.Join(",", key.Properties.Select(property => entry.Property(property.Name).CurrentValue?.ToString()));
    }

    private static string? Format(object? value, bool masked)
    {
        if (value is null)
        {
            return null;
        }

        if (masked)
        {
            // A null value returns null before the mask is applied, so a masked column still shows
            // whether it was set or cleared.
            return "***";
        }

        var text = value.ToString() ?? string.Empty;
        return text.Length <= MaxValueLength ? text : text[..MaxValueLength];
    }

    /// <summary>
    /// Serialized as one JSON object with Name, Old and New per entry in the Changes column.
    /// </summary>
    private sealed record PropertyChange(string Name, string? Old, string? New);
}
