/*
 * Maps Term to the Terms table with its links to its taxonomy, its parent term and its
 * translations, plus the indexes used for ordering and for the default term.
 */
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Platform.Features.Taxonomy.Data;

internal sealed class TermConfiguration : IEntityTypeConfiguration<Term>
{
    public void Configure(EntityTypeBuilder<Term> builder)
    {
        builder.ToTable("Terms");

        // Deleting a taxonomy definition removes its terms, and through the cascade below, their
        // translations.
        builder.HasOne<TaxonomyDefinition>()
            .WithMany()
            .HasForeignKey(term => term.TaxonomyId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict means the database refuses to delete a term that still has child terms.
        builder.HasOne<Term>()
            .WithMany()
            .HasForeignKey(term => term.ParentId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(term => term.Translations)
            .WithOne()
            .HasForeignKey(translation => translation.TermId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(term => new { term.TaxonomyId, term.DisplayOrder });
        // Filtered unique index: at most one live default term per taxonomy. Non-default and
        // soft-deleted rows are not restricted, so a deleted default can be replaced.
        builder.HasIndex(term => term.TaxonomyId)
            .IsUnique()
            .HasFilter("[IsDefault] = 1 AND [IsDeleted] = 0");
    }
}
