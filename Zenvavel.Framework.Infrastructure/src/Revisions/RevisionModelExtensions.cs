using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Framework.Infrastructure.Revisions;

/// <summary>
/// EF Core model configuration for the shared revision store. Apply in OnModelCreating:
///   modelBuilder.ApplyRevisionModel();
/// </summary>
public static class RevisionModelExtensions
{
    public static ModelBuilder ApplyRevisionModel(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        modelBuilder.Entity<ContentRevision>(builder =>
        {
            // No schema is given, so the model's default schema applies.
            builder.ToTable("ContentRevisions");

            builder.HasKey(revision => revision.Id);

            builder.Property(revision => revision.EntityType)
                .HasMaxLength(64)
                .IsRequired();

            builder.Property(revision => revision.Reason)
                .HasMaxLength(32)
                .IsRequired();

            builder.Property(revision => revision.Label)
                .HasMaxLength(400);

            builder.Property(revision => revision.SnapshotJson)
                .HasColumnType("nvarchar(max)")
                .IsRequired();

            builder.Property(revision => revision.ContentHash)
                .HasMaxLength(64)
                .IsFixedLength()
                .IsRequired();

            // Retention purges by age.
            builder.HasIndex(revision => revision.CreatedOnUtc);

            // Revision numbers are unique per entity. Two writers that pick the same next number at the
            // same time see one save fail with a unique violation.
            builder.HasIndex(revision => new
                {
                    revision.EntityType,
                    revision.EntityId,
                    revision.RevisionNumber
                })
                .IsUnique();
        });

        return modelBuilder;
    }
}
