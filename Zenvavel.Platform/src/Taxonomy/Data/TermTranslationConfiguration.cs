/*
 * Maps the per-language text of a term to the TermTranslations table, with required culture, name
 * and slug and length limits on each text column. SEO metadata is an owned value set up by the
 * shared ConfigureSeoMetadata helper.
 */
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Zenvavel.Framework.Infrastructure.Seo;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Platform.Features.Taxonomy.Data;

internal sealed class TermTranslationConfiguration : IEntityTypeConfiguration<TermTranslation>
{
    public void Configure(EntityTypeBuilder<TermTranslation> builder)
    {
        builder.ToTable("TermTranslations");

        builder.Property(translation => translation.Culture).HasMaxLength(16).IsRequired();
        builder.Property(translation => translation.Name).HasMaxLength(256).IsRequired();
        builder.Property(translation => translation.Slug).HasMaxLength(400).IsRequired();
        builder.Property(translation => translation.Description).HasMaxLength(2000);

        // One translation per term per language id. Culture is not part of this index, so the
        // uniqueness rests on LanguageId alone.
        builder.HasIndex(translation => new { translation.TermId, translation.LanguageId }).IsUnique();
        // A separate index on LanguageId lets queries filter by language without going through
        // TermId first.
        builder.HasIndex(translation => translation.LanguageId);

        builder.OwnsOne(translation => translation.Seo, seo => seo.ConfigureSeoMetadata());
    }
}
