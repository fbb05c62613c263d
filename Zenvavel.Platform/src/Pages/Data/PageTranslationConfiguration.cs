/*
 * Maps PageTranslation rows, one per page and language, with a required culture, title and slug,
 * an unbounded body and owned SEO metadata. Its indexes serve lookup by culture and slug and
 * per-site listing through a shadow SiteId column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Framework.Infrastructure.Seo;

namespace Zenvavel.Platform.Features.Pages.Data;

internal sealed class PageTranslationConfiguration : IEntityTypeConfiguration<PageTranslation>
{
    public void Configure(EntityTypeBuilder<PageTranslation> builder)
    {
        builder.ToTable("PageTranslations");
        builder.Property(translation => translation.Culture).HasMaxLength(16).IsRequired();
        builder.Property(translation => translation.Title).HasMaxLength(400).IsRequired();
        builder.Property(translation => translation.Slug).HasMaxLength(400).IsRequired();
        builder.Property(translation => translation.Body).HasColumnType("nvarchar(max)");
        // A page can have at most one translation in each language.
        builder.HasIndex(translation => new { translation.PageId, translation.LanguageId }).IsUnique();
        builder.HasIndex(translation => translation.LanguageId);
        // This index is not unique, so the database allows two pages to share a slug in the same
        // culture.
        builder.HasIndex(translation => new { translation.Culture, translation.Slug });
        builder.Property<int>("SiteId");
        // Slug and Title are included so per-site queries by Culture can read them from the index
        // alone.
        builder.HasIndex("SiteId", nameof(PageTranslation.Culture), nameof(PageTranslation.PageId))
            .IncludeProperties(nameof(PageTranslation.Slug), nameof(PageTranslation.Title));
        // Seo is an owned type, and its column mapping comes from the ConfigureSeoMetadata
        // extension.
        builder.OwnsOne(translation => translation.Seo, seo => seo.ConfigureSeoMetadata());
    }
}
