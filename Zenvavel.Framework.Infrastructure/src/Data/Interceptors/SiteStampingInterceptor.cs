using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Data.Interceptors;

/// <summary>
/// Stamps the rows a context writes with the site the context is writing to
/// (<see cref="SiteDataScope"/>), and refuses writes that would cross a site.
///
/// Rules:
/// <list type="bullet">
///   <item>Adding a <see cref="ISiteRecorded"/> row stamps it with the context's current
///         site whenever the caller hasn't set one.</item>
///   <item>Adding a <see cref="ISiteScoped"/> row with no site stamps it with the writing
///         site; a row created for another site is refused, and a network-owned row
///         (site 0) is allowed only for a sharing pool or a network-wide type.</item>
///   <item>Changing a scoped row's <c>SiteId</c> is refused.</item>
///   <item>Changing or deleting a scoped row that belongs to another site is refused,
///         unless it is a network-owned row of a pool the context shares.</item>
///   <item>A changed scoped row whose site-scoped parent, tracked in the same context,
///         belongs to another named site is refused.</item>
/// </list>
/// Like <see cref="SoftDeleteInterceptor"/> this works on the tracked entries.
/// </summary>
public sealed class SiteStampingInterceptor : SaveChangesInterceptor
{
    /// <summary>Per root entity type: the sharing pool it belongs to, if any, and whether its rows may be network-owned.</summary>
    private static readonly ConcurrentDictionary<Type, (string? Pool, bool Network)> Rules = new();

    public static SiteStampingInterceptor Instance { get; } = new();

    private SiteStampingInterceptor() { }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // Runs before the base call, so a refusal throws before any command is sent to the
        // database.
        Apply(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Apply(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Apply(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        var entries = context.ChangeTracker.Entries().ToList();
        var tracked = entries.Where(entry => entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted).ToList();
        if (tracked.Count == 0)
        {
            return;
        }

        var writeSiteId = SiteDataScope.WriteSiteId(context);
        var writing = SiteDataScope.CurrentSiteId(context);

        foreach (var entry in tracked)
        {
            if (entry.Entity is ISiteRecorded && entry.State == EntityState.Added)
            {
                // A recorded row takes the current site unless the caller already set one.
                var siteId = entry.Property(nameof(ISiteRecorded.SiteId));
                siteId.CurrentValue ??= writing;
                continue;
            }

            if (entry.Entity is not ISiteScoped)
            {
                continue;
            }

            // Rules are cached per hierarchy root, so a derived type always gets its root's pool
            // and network setting.
            var rule = RulesFor(entry.Metadata.GetRootType().ClrType);
            var pool = rule.Pool;
            var network = rule.Network;
            var site = entry.Property(nameof(ISiteScoped.SiteId));

            if (entry.State == EntityState.Added)
            {
                // A null SiteId counts as 0.
                var seeding = (int)(site.CurrentValue ?? 0);
                // A missing or 0 site is replaced with the write site, so a network-owned row can
                // only be created while writes go to site 0.
                if (seeding == 0 && writeSiteId != 0)
                {
                    site.CurrentValue = seeding = writeSiteId;
                }

                // After stamping, any other explicit site is refused: a row for site 3 fails here
                // while writes go to site 5.
                if (seeding != writeSiteId)
                {
                    throw Refused(entry, $"is being created for site {seeding} while writes go to site {writeSiteId}");
                }
                if (seeding == 0 && !network)
                {
                    throw Refused(entry, "cannot be network-owned: it belongs to no sharing pool");
                }
                continue;
            }

            // A changed or deleted row may not move to another site, and may only be
            // touched from its own site, or, when network-owned, from a context that
            // shares its pool.
            if (site.IsModified && !Equals(site.OriginalValue, site.CurrentValue))
            {
                throw Refused(entry, $"would move from site {site.OriginalValue} to site {site.CurrentValue}");
            }

            // Changed and deleted rows are judged by the site they were loaded with.
            var original = (int)(site.OriginalValue ?? 0);
            // Only a network-owned row (site 0) can be reached through a pool. A row of another
            // named site never can.
            var sharedPool = original == 0
                && pool is not null
                && SiteDataScope.IsPoolShared(context, pool);
            if (original != writeSiteId && !sharedPool)
            {
                throw Refused(entry, $"belongs to site {original} and cannot be changed from site {writeSiteId}");
            }
        }

        // The first argument is every tracked entry and is used to look up parents. The second
        // holds only the added, modified and deleted ones, and those are the rows checked.
        CheckParents(entries, tracked);
    }

    private static (string? Pool, bool Network) RulesFor(Type rootType) =>
        Rules.GetOrAdd(rootType,
                       static type =>
                       {
                           var pool = type.GetCustomAttribute<SiteSharedPoolAttribute>()?.Pool;
                           // Belonging to a pool implies network rows are allowed. Otherwise only
                           // the SiteNetworkRows attribute, here or on a base class, allows them.
                           return (pool, pool is not null || type.IsDefined(typeof(SiteNetworkRowsAttribute), inherit: true));
                       });

    /// <summary>
    /// A changed site-scoped row must belong to the same site as any site-scoped parent
    /// tracked in the same context, unless that parent is network-owned (site 0).
    /// </summary>
    private static void CheckParents(List<EntityEntry> tracked, List<EntityEntry> entries)
    {
        // The parent index is built lazily, only once a changed row has a single-column key to a
        // site-scoped parent.
        Dictionary<(Type, object), int>? others = null;

        foreach (var entry in entries)
        {
            // Deleted rows are skipped. Added and modified rows are checked.
            if (entry.Entity is not ISiteScoped || entry.State == EntityState.Deleted)
            {
                continue;
            }

            foreach (var foreignKey in entry.Metadata.GetForeignKeys())
            {
                // Composite foreign keys, and parents that are not site-scoped, are not checked.
                if (foreignKey.Properties.Count != 1
                    || !typeof(ISiteScoped).IsAssignableFrom(foreignKey.PrincipalEntityType.ClrType))
                {
                    continue;
                }

                var parentId = entry.Property(foreignKey.Properties[0].Name).CurrentValue;
                if (parentId is null)
                {
                    continue;
                }

                if (others is null)
                {
                    // Only parents with a single-column primary key are indexed. Grouping keeps
                    // the first entry when the same type and key are tracked twice, where
                    // ToDictionary alone would throw.
                    others = tracked.Where(other => other.Entity is ISiteScoped && other.Metadata.FindPrimaryKey()?.Properties.Count == 1)
                                    .GroupBy(other => (other.Metadata.GetRootType().ClrType,
                                        other.Property(other.Metadata.FindPrimaryKey()!.Properties[0].Name).CurrentValue!))
                                    .ToDictionary(group => group.Key, group => (int)(group.First().Property(nameof(ISiteScoped.SiteId)).CurrentValue ?? 0));
                }

                // The root type is used so that a key into a derived parent type matches the
                // index.
                var principalType = foreignKey.PrincipalEntityType.GetRootType().ClrType;
                // A parent not tracked in this context, or a row whose SiteId is null, is not
                // checked.
                if (others.TryGetValue((principalType, parentId), out var parentSite)
                    && entry.Property(nameof(ISiteScoped.SiteId)).CurrentValue is int ownSite
                    && ownSite != parentSite)
                {
                    // A parent of 0 is siteless, so this is a crossing only when the parent names a site.
                    if (parentSite != 0)
                    {
                        throw Refused(entry, $"belongs to site {ownSite} but its {principalType.Name} belongs to site {parentSite}");
                    }
                }
            }
        }
    }

    private static InvalidOperationException Refused(EntityEntry entry, string reason) =>
        new($"Cross-site write refused: {entry.Metadata.DisplayName()} {reason}.");
}
