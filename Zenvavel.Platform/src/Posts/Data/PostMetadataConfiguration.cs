/*
 * Maps PostMetadata rows, each keyed by post, owner and key, and optionally tied to one
 * translation. Unique indexes keep one value per key, per post or per translation.
 */
using Zenvavel.Platform.Features.Posts.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Platform.Features.Posts.Data;

internal sealed class PostMetadataConfiguration : IEntityTypeConfiguration<PostMetadata>
{
    public void Configure(EntityTypeBuilder<PostMetadata> builder)
    {
        builder.ToTable("PostMetadata");

        builder.Property(metadata => metadata.Owner).HasMaxLength(64).IsRequired();
        builder.Property(metadata => metadata.Key).HasMaxLength(128).IsRequired();
        builder.Property(metadata => metadata.ValueJson).HasColumnType("nvarchar(max)");

        // The link to a translation has no navigation, and no cascade is configured, so deleting a
        // translation does not remove its metadata rows.
        builder.HasOne<PostTranslation>()
            .WithMany()
            .HasForeignKey(metadata => metadata.PostTranslationId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasIndex(metadata => new
        {
            metadata.PostId,
            metadata.PostTranslationId,
            metadata.Owner,
            metadata.Key
        }).IsUnique();

        // This filtered index covers post-level rows with no translation: it allows one row per
        // post, owner and key among them.
        builder.HasIndex(metadata => new { metadata.PostId, metadata.Owner, metadata.Key })
            .IsUnique()
            .HasFilter("[PostTranslationId] IS NULL");
        builder.HasIndex(metadata => metadata.PostTranslationId);
    }
}
