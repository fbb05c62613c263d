/*
 * Maps ContentAutosave onto the ContentAutosaves table, giving it a key, column limits and a
 * unique index so that each entity and user pair holds at most one snapshot row. It returns the
 * same builder so that further configuration can be chained.
 */
using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Framework.Infrastructure.Autosave;

/// <summary>
/// EF Core model configuration for the shared autosave store.
/// Add to OnModelCreating in the WebApp DbContext &amp; apply:
///   modelBuilder.ApplyAutosaveModel();
/// </summary>
public static class AutosaveModelExtensions
{
    public static ModelBuilder ApplyAutosaveModel(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        modelBuilder.Entity<ContentAutosave>(builder =>
        {
            builder.ToTable("ContentAutosaves"); // default schema = site schema

            builder.HasKey(autosave => autosave.Id);

            builder.Property(autosave => autosave.EntityType)
                .HasMaxLength(64)
                .IsRequired();

            builder.Property(autosave => autosave.BaseRowVersion)
                .HasMaxLength(128);

            builder.Property(autosave => autosave.SnapshotJson)
                .HasColumnType("nvarchar(max)");

            builder.Property(autosave => autosave.ContentHash)
                .HasMaxLength(64)
                .IsFixedLength();

            // The unique index means a second row for the same EntityType, EntityId and UserId
            // fails on insert, so a writer has to update the existing snapshot rather than add
            // another.
            builder.HasIndex(autosave => new
                {
                    autosave.EntityType,
                    autosave.EntityId,
                    autosave.UserId
                })
                .IsUnique();
        });

        return modelBuilder;
    }
}
