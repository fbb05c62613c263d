/*
 * Maps MediaFolder to the MediaFolders table with EF Core, limiting name and storage path lengths,
 * keeping storage paths unique and linking each folder to an optional parent folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Media.Domain;

namespace Zenvavel.Platform.Features.Media.Data;

internal sealed class MediaFolderConfiguration : IEntityTypeConfiguration<MediaFolder>
{
    public void Configure(EntityTypeBuilder<MediaFolder> builder)
    {
        builder.ToTable("MediaFolders");

        builder.Property(folder => folder.Name).HasMaxLength(128).IsRequired();
        builder.Property(folder => folder.StoragePath).HasMaxLength(1024);

        // The index filter means only non-null storage paths must be unique, so any number of rows
        // may have a null path.
        builder.HasIndex(folder => folder.StoragePath).IsUnique().HasFilter("[StoragePath] IS NOT NULL");

        // Restrict blocks deleting a folder while other folders still reference it as parent.
        builder.HasOne<MediaFolder>()
            .WithMany()
            .HasForeignKey(folder => folder.ParentId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
