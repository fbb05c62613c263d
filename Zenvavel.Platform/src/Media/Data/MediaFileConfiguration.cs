using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Media.Domain;

namespace Zenvavel.Platform.Features.Media.Data;

internal sealed class MediaFileConfiguration : IEntityTypeConfiguration<MediaFile>
{
    public void Configure(EntityTypeBuilder<MediaFile> builder)
    {
        builder.ToTable("MediaFiles");

        builder.Property(file => file.FileName).HasMaxLength(256).IsRequired();
        builder.Property(file => file.ContentType).HasMaxLength(128).IsRequired();
        builder.Property(file => file.StorageName).HasMaxLength(1024).IsRequired();
        // Hex SHA-256 of the stored content.
        builder.Property(file => file.ContentHash).HasMaxLength(64).IsFixedLength();
        builder.Property(file => file.AltText).HasMaxLength(512);
        builder.Property(file => file.Title).HasMaxLength(256);
        builder.Property(file => file.Caption).HasMaxLength(1024);
        builder.Property(file => file.Description).HasMaxLength(4000);

        // No two files share a storage name; identical content may be stored more than once.
        builder.HasIndex(file => file.StorageName).IsUnique();
        builder.HasIndex(file => new { file.ContentHash, file.SizeBytes });
        builder.HasIndex(file => file.ContentType);
        builder.HasIndex(file => file.CreatedOnUtc);

        // Deleting a folder leaves its files in no folder.
        builder.HasOne<MediaFolder>().WithMany().HasForeignKey(file => file.FolderId).OnDelete(DeleteBehavior.SetNull);
    }
}
