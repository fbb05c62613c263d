/*
 * Maps Post to the Posts table. Check constraints require a schedule time for scheduled posts and
 * a hash for password-protected ones. Enums are stored as text, and translations and metadata are
 * deleted along with their post. Indexes cover listings by type, author, stickiness, scheduled
 * publishing and site.
 */
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Infrastructure.Seo;
using Zenvavel.Platform.Features.Posts.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Platform.Features.Posts.Data;

internal sealed class PostConfiguration : IEntityTypeConfiguration<Post>
{
    public void Configure(EntityTypeBuilder<Post> builder)
    {
        builder.ToTable("Posts", table =>
        {
            // These constraints compare against enum names as text, so they rely on Status and
            // Visibility being stored as strings. Renaming either enum member would break them.
            table.HasCheckConstraint(
                "CK_Posts_ScheduledForUtc",
                "[Status] <> 'Scheduled' OR [ScheduledForUtc] IS NOT NULL");

            table.HasCheckConstraint(
                "CK_Posts_PasswordHash",
                "[Visibility] <> 'PasswordProtected' OR [PasswordHash] IS NOT NULL");
        });

        builder.Property(post => post.PostType).HasMaxLength(64).IsRequired();
        builder.Property(post => post.Status).HasConversion<string>().HasMaxLength(32);
        builder.Property(post => post.Visibility).HasConversion<string>().HasMaxLength(32);
        builder.Property(post => post.Format).HasMaxLength(64).IsRequired();
        builder.Property(post => post.TemplateKey).HasMaxLength(128);
        // The text conversion here means a member name longer than 16 characters will not fit the
        // column.
        builder.Property(post => post.HeaderMode).HasMaxLength(16).HasConversion<string>();
        builder.Property(post => post.FooterMode).HasMaxLength(16).HasConversion<string>();
        builder.Property(post => post.PasswordHash).HasMaxLength(512);
        builder.Property(post => post.RowVersion).IsRowVersion();

        // Translations and metadata are deleted along with their post.
        builder
            .HasMany(post => post.Translations)
            .WithOne()
            .HasForeignKey(translation => translation.PostId)
            .OnDelete(DeleteBehavior.Cascade);

        builder
            .HasMany(post => post.Metadata)
            .WithOne()
            .HasForeignKey(metadata => metadata.PostId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(post => new { post.PostType, post.Status, post.PublishedOnUtc });
        builder.HasIndex(post => new { post.AuthorId, post.Status, post.ModifiedOnUtc });
        builder.HasIndex(post => new { post.PostType, post.IsSticky, post.PublishedOnUtc });
        builder.HasIndex(post => post.FeaturedMediaId);
        // The filter keeps only scheduled rows that are not deleted in this index, which keeps it
        // small for finding posts that are due.
        builder.HasIndex(post => post.ScheduledForUtc)
            .HasFilter("[Status] = 'Scheduled' AND [IsDeleted] = 0");

        // Covering index for site-scoped listings ordered by stickiness and
        // publish date, newest first.
        builder.Property<int>("SiteId");
        // SiteId is a shadow property, so the index names it by string. The IsDescending flags
        // pair with the five columns by position, making IsSticky and PublishedOnUtc descending.
        // The included columns let listings read type, visibility, author and media from the index
        // alone.
        builder.HasIndex("SiteId", "IsDeleted", "Status", "IsSticky", "PublishedOnUtc")
            .IsDescending(false, false, false, true, true)
            .IncludeProperties(post => new
            {
                post.PostType,
                post.Visibility,
                post.AuthorId,
                post.FeaturedMediaId
            });
    }
}
