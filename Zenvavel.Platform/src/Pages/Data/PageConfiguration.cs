/*
 * Maps the Page entity to the Pages table: column lengths, enum-to-string conversions, a
 * row-version concurrency token, cascading child collections and indexes for listing and
 * scheduling. Two check constraints stop the database from holding a page with status 3 but no
 * ScheduledForUtc, or a password-protected page with no hash.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Features.Pages.Data;

internal sealed class PageConfiguration : IEntityTypeConfiguration<Page>
{
    public void Configure(EntityTypeBuilder<Page> builder)
    {
        builder.ToTable("Pages", table =>
        {
            // Status has no conversion, so it is stored as an integer; this constraint and the
            // filtered index below rely on that enum numbering staying fixed.
            table.HasCheckConstraint("CK_Pages_ScheduledForUtc", "[Status] <> 3 OR [ScheduledForUtc] IS NOT NULL");
            // Visibility is stored as its enum name (see the conversion below), so renaming that
            // enum member would silently break this constraint.
            table.HasCheckConstraint("CK_Pages_PasswordHash", "[Visibility] <> 'PasswordProtected' OR [PasswordHash] IS NOT NULL");
        });

        builder.Property(page => page.Visibility).HasConversion<string>().HasMaxLength(32);
        builder.Property(page => page.TemplateKey).HasMaxLength(128);
        builder.Property(page => page.HeaderMode).HasMaxLength(16).HasConversion<string>();
        builder.Property(page => page.FooterMode).HasMaxLength(16).HasConversion<string>();
        builder.Property(page => page.PasswordHash).HasMaxLength(512);
        // RowVersion makes a save over a row changed since it was loaded fail with a concurrency
        // exception instead of overwriting it.
        builder.Property(page => page.RowVersion).IsRowVersion();
        builder.Property(page => page.CustomCss).HasColumnType("nvarchar(max)");
        builder.Property(page => page.CustomJs).HasColumnType("nvarchar(max)");

        builder.HasMany(page => page.Translations).WithOne().HasForeignKey(translation => translation.PageId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(page => page.Metadata).WithOne().HasForeignKey(metadata => metadata.PageId).OnDelete(DeleteBehavior.Cascade);
        builder.HasIndex(page => new { page.Status, page.PublishedOnUtc });
        builder.HasIndex(page => new { page.AuthorId, page.Status, page.ModifiedOnUtc });
        builder.HasIndex(page => page.FeaturedMediaId);
        builder.HasIndex(page => page.ScheduledForUtc).HasFilter($"[{nameof(Page.Status)}] = 3 AND [{nameof(Page.IsDeleted)}] = 0");
        // SiteId is a shadow property: it exists in the model and table but not on the Page class,
        // and it leads this index, which includes PublishedOnUtc.
        builder.Property<int>("SiteId");
        builder.HasIndex("SiteId", nameof(Page.IsDeleted), nameof(Page.Status)).IncludeProperties(nameof(Page.PublishedOnUtc));
    }
}
