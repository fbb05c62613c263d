/*
 * Configures how EF Core stores GeographicRegion. It names the table, limits Type to 1 through 4
 * with a check constraint, and caps the text lengths. It also indexes lookups by SourceId and by
 * parent, type and name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Geo.Domain;

namespace Zenvavel.Platform.Features.Geo.Data;

internal sealed class GeographicRegionConfiguration : IEntityTypeConfiguration<GeographicRegion>
{
    public void Configure(EntityTypeBuilder<GeographicRegion> builder)
    {
        builder.ToTable("GeographicRegions", table => table.HasCheckConstraint(
            "CK_GeographicRegions_Type", "[Type] >= 1 AND [Type] <= 4"));
        builder.Property(region => region.Code).HasMaxLength(32);
        builder.Property(region => region.Name).HasMaxLength(128).IsRequired();
        builder.Property(region => region.LatinName).HasMaxLength(128).IsRequired();
        // Because SourceId is unique, importing the same source row twice fails at the database.
        builder.HasIndex(region => region.SourceId).IsUnique();
        builder.HasIndex(region => new { region.ParentId, region.Type, region.Name });
        // Restrict blocks deleting a region that still has child rows.
        builder.HasOne(region => region.Parent).WithMany(region => region.Children)
            .HasForeignKey(region => region.ParentId).OnDelete(DeleteBehavior.Restrict);
    }
}
