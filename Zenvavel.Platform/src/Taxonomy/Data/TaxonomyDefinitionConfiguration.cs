/*
 * Maps taxonomy definitions to the Taxonomies table, with required, length-capped names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Taxonomy.Domain;

namespace Zenvavel.Platform.Features.Taxonomy.Data;

internal sealed class TaxonomyDefinitionConfiguration : IEntityTypeConfiguration<TaxonomyDefinition>
{
    public void Configure(EntityTypeBuilder<TaxonomyDefinition> builder)
    {
        builder.ToTable("Taxonomies");

        builder.Property(taxonomy => taxonomy.SystemName)
            .HasMaxLength(64)
            .IsRequired();

        builder.Property(taxonomy => taxonomy.DisplayName)
            .HasMaxLength(128)
            .IsRequired();

        // A unique index means a duplicate system name fails when saved, so a lookup by system
        // name matches at most one definition.
        builder.HasIndex(taxonomy => taxonomy.SystemName).IsUnique();
    }
}
