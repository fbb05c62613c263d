using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Project-wide EF Core model conventions applied to Zenvavel entities.
/// </summary>
public static class ZenvavelModelConventions
{
    /// <summary>
    /// EF.Property&lt;int&gt; is closed once and reads SiteId by name, so the filter works whether
    /// SiteId is a CLR or a shadow property.
    /// </summary>
    private static readonly MethodInfo EfProperty = typeof(EF).GetMethod(nameof(EF.Property))!
        .MakeGenericMethod(typeof(int));

    /// <summary>
    /// Handles to the SiteDataScope methods the filters call, so the site is looked up when a query
    /// runs rather than fixed at model build.
    /// </summary>
    private static readonly MethodInfo CurrentSiteId = typeof(SiteDataScope).GetMethod(nameof(SiteDataScope.CurrentSiteId))!;
    private static readonly MethodInfo PoolSiteId = typeof(SiteDataScope).GetMethod(nameof(SiteDataScope.PoolSiteId))!;
    private static readonly MethodInfo EfConstant = typeof(EF).GetMethod(nameof(EF.Constant))!.MakeGenericMethod(typeof(bool));
    private static readonly MethodInfo SiteFilterBypassed = typeof(SiteDataScope).GetMethod(nameof(SiteDataScope.SiteFilterBypassed))!;

    /// <summary>
    /// Applies the conventions without site-scoping: soft-deleted rows are filtered out of queries, and
    /// entities implementing <see cref="ISiteRecorded"/> gain a nullable <c>SiteId</c> column. While a model
    /// has a site-scoped entity this overload throws rather than silently leaving its data unfiltered.
    /// Called from <c>OnModelCreating</c>.
    /// </summary>
    public static ModelBuilder ApplyZenvavelConventions(this ModelBuilder modelBuilder)
        => Apply(modelBuilder, null);

    /// <summary>
    /// Applies the conventions, additionally site-scoping every entity implementing
    /// <see cref="ISiteScoped"/>: a <c>SiteId</c> column (required, database default <c>1</c>), unique
    /// indexes extended to lead with it, and a query filter restricting reads to the active site.
    /// </summary>
    public static ModelBuilder ApplyZenvavelConventions(this ModelBuilder modelBuilder, DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Apply(modelBuilder, context);
    }

    /// <summary>
    /// Applies the Zenvavel decimal convention to raw model types: every <c>decimal</c> property is mapped
    /// with precision 18 and scale 4.
    /// </summary>
    public static ModelConfigurationBuilder ApplyZenvavelConventions(this ModelConfigurationBuilder configurationBuilder)
    {
        ArgumentNullException.ThrowIfNull(configurationBuilder);

        // Precision 18 and scale 4 leave 14 integer digits, e.g. 12345678901234.5678.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 4);
        return configurationBuilder;
    }

    private static ModelBuilder Apply(ModelBuilder modelBuilder, DbContext? context)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        // The entity list is snapshotted because the loop adds properties, indexes and filters to
        // the model it walks.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
        {
            // Query filters belong to root types, so derived and owned types are skipped.
            if (entityType.BaseType is not null || entityType.IsOwned())
            {
                continue;
            }

            var clrType = entityType.ClrType;

            // The soft-delete exclusion is universal: a soft-deleted row simply disappears from every
            // query without touching any read path.
            if (typeof(ISoftDelete).IsAssignableFrom(clrType))
            {
                // The filter is named so it can be ignored separately; AcrossSites lifts only
                // "Site", and this one stays.
                entityType.SetQueryFilter("SoftDelete", BuildSoftDeleteFilter(clrType));
            }

            // Scoped is checked first, so a type that is both site-scoped and site-recorded gets
            // the scoped treatment only.
            if (typeof(ISiteScoped).IsAssignableFrom(clrType))
            {
                if (context is null)
                {
                    // A site-scoped table needs the context to build its site filter, so the context-less
                    // overload cannot secure it.
                    throw new InvalidOperationException(
                        $"'{clrType.Name}' is site-scoped; call ApplyZenvavelConventions(modelBuilder, this) so its site filter can read the current site.");
                }

                ConfigureSiteScoped(entityType, context);
            }
            else if (typeof(ISiteRecorded).IsAssignableFrom(clrType))
            {
                // Site-recorded entities only carry a nullable SiteId column; they get no site filter.
                var siteId = entityType.FindProperty(nameof(ISiteRecorded.SiteId))
                    ?? entityType.AddProperty(nameof(ISiteRecorded.SiteId), typeof(int?));
                // An existing SiteId property is forced nullable too, not only a newly added one.
                siteId.IsNullable = true;
            }
        }

        return modelBuilder;
    }

    private static void ConfigureSiteScoped(IMutableEntityType entityType, DbContext context)
    {
        var siteId = entityType.FindProperty(nameof(ISiteScoped.SiteId))
            ?? entityType.AddProperty(nameof(ISiteScoped.SiteId), typeof(int));
        siteId.IsNullable = false;
        // Rows inserted without a site default to site 1.
        siteId.SetDefaultValue(1);
        // SiteId is a plain tenant-boundary column, not a database-generated value.
        siteId.ValueGenerated = ValueGenerated.Never;

        // Unique indexes lead with SiteId so uniqueness holds per site. Each one is rebuilt with SiteId
        // prepended, keeping its name, descending flags and annotations.
        foreach (var index in entityType.GetDeclaredIndexes().Where(static index => index.IsUnique).ToList())
        {
            // Any index already containing SiteId, in whatever position, is left as it is.
            if (index.Properties.Contains(siteId))
            {
                continue;
            }

            // For example, a unique index on (Code) becomes (SiteId, Code).
            var properties = new List<IMutableProperty> { siteId };
            properties.AddRange(index.Properties);

            // Name, flags and annotations are captured first because the index object is gone
            // after RemoveIndex.
            var oldAnnotations = index.GetAnnotations()
                .Select(static annotation => (annotation.Name, annotation.Value))
                .ToList();
            var indexName = index.Name;
            var descending = index.IsDescending;

            // Removed before re-adding so the kept name is free for the rebuilt index.
            entityType.RemoveIndex(index);

            // A null name lets EF derive a default name from the new column list.
            var rebuilt = indexName is null
                ? entityType.AddIndex(properties)
                : entityType.AddIndex(properties, indexName);
            // AddIndex creates a non-unique index, so uniqueness is restored here.
            rebuilt.IsUnique = true;
            // The leading SiteId column is ascending; the old flags follow it.
            if (descending is { Count: > 0 })
            {
                // Old flags [true] on (Code) become [false, true] on (SiteId, Code); a null or
                // empty list already means all ascending.
                rebuilt.IsDescending = new[] { false }.Concat(descending).ToArray();
            }
            foreach (var (name, value) in oldAnnotations)
            {
                rebuilt.SetAnnotation(name, value);
            }
        }

        // Without the attribute the pool is null and the filter has no shared-pool leg.
        var schedule = entityType.ClrType.GetCustomAttribute<SiteSharedPoolAttribute>();
        // The name "Site" must match the one AcrossSites ignores.
        entityType.SetQueryFilter("Site", BuildSiteFilter(entityType.ClrType, context, schedule?.Pool));
    }

    private static LambdaExpression BuildSoftDeleteFilter(Type entityClrType)
    {
        var parameter = Expression.Parameter(entityClrType, "e");
        var isActive = Expression.Equal(
            Expression.Property(parameter, nameof(ISoftDelete.IsDeleted)),
            Expression.Constant(false));

        return Expression.Lambda(isActive, parameter);
    }

    /// <summary>The active site's rows, plus the pool's shared rows where the entity belongs to a shared pool.</summary>
    /// <remarks>
    /// The context is embedded in the filter so the site is resolved through <see cref="SiteDataScope"/>
    /// each time the filter is applied.
    /// </remarks>
    private static LambdaExpression BuildSiteFilter(Type entityClrType, DbContext context, string? pool)
    {
        var parameter = Expression.Parameter(entityClrType, "e");
        var contextConstant = Expression.Constant(context, typeof(DbContext));
        var siteColumn = Expression.Call(
            EfProperty, parameter, Expression.Constant(nameof(ISiteScoped.SiteId)));

        // Reads as e.SiteId == CurrentSiteId(context).
        Expression inScope = Expression.Equal(siteColumn, Expression.Call(CurrentSiteId, contextConstant));
        if (pool is not null)
        {
            // For active site 3 with a shared pool this admits SiteId 3 or 0; with an unshared
            // pool PoolSiteId returns 3 again, so only the site's own rows match.
            inScope = Expression.OrElse(
                inScope,
                Expression.Equal(siteColumn, Expression.Call(PoolSiteId, contextConstant, Expression.Constant(pool))));
        }

        // While the context's site filter is bypassed every row matches. The flag is inlined as a
        // constant, so a query outside a bypass keeps its plain site predicate.
        inScope = Expression.OrElse(
            Expression.Call(EfConstant, Expression.Call(SiteFilterBypassed, contextConstant)), inScope);

        return Expression.Lambda(inScope, parameter);
    }
}
