using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Infrastructure.Seo;

/// <summary>
/// Applies the EF Core database bounds for the SEO metadata an organised record carries.
/// </summary>
public static class SeoMetadataConfigurationExtensions
{
    /// <summary>
    /// Configures every string length the SEO metadata carries and persists the sitemap change frequency as text.
    /// </summary>
    public static void ConfigureSeoMetadata<TEntity>(
        this OwnedNavigationBuilder<TEntity, SeoMetadata> seo)
        where TEntity : class
    {
        // A null builder fails here, while the model is being built, instead of inside EF Core.
        ArgumentNullException.ThrowIfNull(seo);

        // These lengths set the column sizes in the model. Lowering one needs a migration, and
        // that migration can fail on stored values that no longer fit.
        seo.Property(value => value.FocusKeyphrase).HasMaxLength(200);
        seo.Property(value => value.MetaTitle).HasMaxLength(400);
        seo.Property(value => value.MetaDescription).HasMaxLength(1000);
        seo.Property(value => value.CanonicalUrl).HasMaxLength(1000);
        seo.Property(value => value.OgTitle).HasMaxLength(400);
        seo.Property(value => value.OgDescription).HasMaxLength(1000);
        seo.Property(value => value.OgImageUrl).HasMaxLength(1000);
        seo.Property(value => value.OgImageAlt).HasMaxLength(400);
        seo.Property(value => value.TwitterCardType).HasMaxLength(32);
        seo.Property(value => value.TwitterTitle).HasMaxLength(400);
        seo.Property(value => value.TwitterDescription).HasMaxLength(1000);
        seo.Property(value => value.TwitterImageUrl).HasMaxLength(1000);
        seo.Property(value => value.BreadcrumbTitle).HasMaxLength(400);
        seo.Property(value => value.SchemaType).HasMaxLength(64);
        seo.Property(value => value.MaxImagePreview).HasMaxLength(16);

        // The enum is an explicit, stable vocabulary rather than a bare number, so it is stored under its
        // name — readable in a backup and unchanged by a reordering of the declaration.
        seo.Property(value => value.SitemapChangeFrequency)
            .HasConversion<string>()
            .HasMaxLength(16);
    }
}
