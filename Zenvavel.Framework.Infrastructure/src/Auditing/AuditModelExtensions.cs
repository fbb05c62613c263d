/*
 * Maps the two audit tables onto an Entity Framework Core model: table names, primary keys, column
 * length limits, required columns and lookup indexes. EntityAuditLog is configured first, then
 * ActivityLog, each in its own builder callback. The same builder is returned so a context's model
 * setup can keep chaining calls after it.
 */
using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Framework.Infrastructure.Auditing;

/// <summary>
/// Applies the platform's audit-table model onto any <see cref="ModelBuilder"/>.
/// </summary>
public static class AuditModelExtensions
{
    /// <summary>
    /// Maps <see cref="EntityAuditLog"/> and <see cref="ActivityLog"/> onto the supplied
    /// <see cref="ModelBuilder"/>, and returns it for chaining.
    /// </summary>
    /// <param name="modelBuilder">The model builder being configured.</param>
    /// <returns>The same <paramref name="modelBuilder"/>, for chaining.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="modelBuilder"/> is <see langword="null"/>.</exception>
    public static ModelBuilder ApplyAuditModel(this ModelBuilder modelBuilder)
    {
        // A null builder fails here, before any entity is registered.
        ArgumentNullException.ThrowIfNull(modelBuilder);

        modelBuilder.Entity<EntityAuditLog>(builder =>
        {
            builder.ToTable("EntityAuditLogs");
            builder.HasKey(log => log.Id);

            // EntityType and EntityId together name the changed row, so both are required and
            // bounded; the keys written into EntityId must fit in 128 characters.
            builder.Property(log => log.EntityType).HasMaxLength(256).IsRequired();
            builder.Property(log => log.EntityId).HasMaxLength(128).IsRequired();
            // The diff log's Action is capped at 16 characters, far below the 128 allowed for
            // ActivityLog's dotted verbs.
            builder.Property(log => log.Action).HasMaxLength(16).IsRequired();
            // Origin is required; AuditPlanCache.ResolveOrigin always yields a non-null string,
            // falling back to "unknown".
            builder.Property(log => log.Origin).HasMaxLength(128).IsRequired();
            builder.Property(log => log.UserName).HasMaxLength(256);
            builder.Property(log => log.IpAddress).HasMaxLength(64);
            builder.Property(log => log.UserAgent).HasMaxLength(512);
            builder.Property(log => log.CorrelationId).HasMaxLength(128);

            // The composite index serves history lookups for one entity, which filter on type and
            // id together.
            builder.HasIndex(log => new { log.EntityType, log.EntityId });
            builder.HasIndex(log => log.UserId);
            builder.HasIndex(log => log.CreatedOnUtc);
            builder.HasIndex(log => log.Origin);
        });

        modelBuilder.Entity<ActivityLog>(builder =>
        {
            builder.ToTable("ActivityLogs");
            builder.HasKey(log => log.Id);

            // Action is both required and indexed so the activity feed can be filtered by verb.
            builder.Property(log => log.Action).HasMaxLength(128).IsRequired();
            builder.Property(log => log.TargetType).HasMaxLength(256);
            builder.Property(log => log.TargetId).HasMaxLength(128);
            // Comments longer than 1024 characters will not fit this column.
            builder.Property(log => log.Comment).HasMaxLength(1024);
            builder.Property(log => log.UserName).HasMaxLength(256);
            builder.Property(log => log.IpAddress).HasMaxLength(64);
            builder.Property(log => log.UserAgent).HasMaxLength(512);
            builder.Property(log => log.CorrelationId).HasMaxLength(128);

            builder.HasIndex(log => log.UserId);
            builder.HasIndex(log => log.Action);
            builder.HasIndex(log => log.CreatedOnUtc);
        });

        return modelBuilder;
    }
}
