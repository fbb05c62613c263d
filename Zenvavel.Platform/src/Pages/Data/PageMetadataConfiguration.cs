/*
 * Maps PageMetadata entries, whose values are JSON text of any length, to their own table. Each
 * entry belongs to a page and may also point to one of its translations, and Owner plus Key
 * identify it either per translation or page-wide.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Data;

internal sealed class PageMetadataConfiguration : IEntityTypeConfiguration<PageMetadata>
{
    public void Configure(EntityTypeBuilder<PageMetadata> builder)
    {
        builder.ToTable("PageMetadata");
        builder.Property(metadata => metadata.Owner).HasMaxLength(64).IsRequired();
        builder.Property(metadata => metadata.Key).HasMaxLength(128).IsRequired();
        builder.Property(metadata => metadata.ValueJson).HasColumnType("nvarchar(max)");
        // NoAction avoids a second cascade path, because deleting a page already cascades to both
        // its translations and its metadata.
        builder.HasOne<PageTranslation>().WithMany().HasForeignKey(metadata => metadata.PageTranslationId).OnDelete(DeleteBehavior.NoAction);
        builder.HasIndex(metadata => new
            {
                metadata.PageId,
                metadata.PageTranslationId,
                metadata.Owner,
                metadata.Key
            })
            .IsUnique();
        // On SQL Server, EF Core filters a unique index on a nullable column down to non-null
        // rows, so the index above skips page-wide entries; this one keeps Owner and Key unique
        // among them.
        builder.HasIndex(metadata => new
                {
                    metadata.PageId,
                    metadata.Owner,
                    metadata.Key
                })
            .IsUnique()
            .HasFilter($"[{nameof(PageMetadata.PageTranslationId)}] IS NULL");
        builder.HasIndex(metadata => metadata.PageTranslationId);
    }
}
