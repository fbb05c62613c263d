/*
 * Maps the rows that attach terms to content entities, where an entity is named by a type string
 * and an id.
 */
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Platform.Features.Taxonomy.Data;

internal sealed class TermRelationConfiguration : IEntityTypeConfiguration<ContentTermRelation>
{
    public void Configure(EntityTypeBuilder<ContentTermRelation> builder)
    {
        builder.ToTable("TermRelations");

        // The composite key allows a given term to be attached to a given entity only once.
        builder.HasKey(relation => new { relation.TermId, relation.EntityType, relation.EntityId });

        builder.Property(relation => relation.EntityType).HasMaxLength(64).IsRequired();

        // Restrict keeps a term from being deleted while any relation row still points to it.
        builder.HasOne<Term>()
            .WithMany()
            .HasForeignKey(relation => relation.TermId)
            .OnDelete(DeleteBehavior.Restrict);

        // Supports finding all the terms attached to one entity without scanning by term.
        builder.HasIndex(relation => new { relation.EntityType, relation.EntityId });
    }
}
