/*
 * Maps PostTranslation to the PostTranslations table. Each post has at most one translation per
 * language. The table is indexed for slug lookup by culture and for site-scoped culture listings,
 * and the SEO metadata is stored as an owned value.
 */
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Infrastructure.Seo;
using Zenvavel.Platform.Features.Posts.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Platform.Features.Posts.Data;

internal sealed class PostTranslationConfiguration : IEntityTypeConfiguration<PostTranslation>
{
	public void Configure(EntityTypeBuilder<PostTranslation> builder)
	{
		builder.ToTable("PostTranslations");

		builder.Property(translation => translation.Culture).HasMaxLength(16).IsRequired();
		builder.Property(translation => translation.Title).HasMaxLength(400).IsRequired();
		builder.Property(translation => translation.Slug).HasMaxLength(400).IsRequired();
		builder.Property(translation => translation.Body).HasColumnType("nvarchar(max)");
		builder.Property(translation => translation.Excerpt).HasMaxLength(4000);

		// The unique pair lets each post have at most one translation per language.
		builder.HasIndex(translation => new { translation.PostId, translation.LanguageId }).IsUnique();
		builder.HasIndex(translation => translation.LanguageId);
		// This index is not unique, so the database does not stop two translations in one culture
		// from sharing a slug.
		builder.HasIndex(translation => new { translation.Culture, translation.Slug });

		// Including only the slug and title gives SQL Server a narrow
		// covering index for site-scoped culture lookups.
		builder.Property<int>("SiteId");
		builder.HasIndex("SiteId", "Culture", "PostId")
			.IncludeProperties(translation => new
			{
				translation.Slug,
				translation.Title
			});

		// The owned SEO value is mapped by the shared extension and, by default, its columns live
		// in this same table.
		builder.OwnsOne(translation => translation.Seo, seo => seo.ConfigureSeoMetadata());
	}
}
