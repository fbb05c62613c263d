/*
 * Maps TranslationString to the TranslationStrings table. Key and Group are required, while
 * DefaultText and Description may be null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Localization.Domain;

namespace Zenvavel.Platform.Features.Localization.Data;

internal sealed class TranslationStringConfiguration : IEntityTypeConfiguration<TranslationString>
{
    public void Configure(EntityTypeBuilder<TranslationString> builder)
    {
        builder.ToTable("TranslationStrings");

        builder.Property(item => item.Key).HasMaxLength(256).IsRequired();
        builder.Property(item => item.DefaultText).HasMaxLength(4000);
        builder.Property(item => item.Description).HasMaxLength(512);
        builder.Property(item => item.Group).HasMaxLength(128).IsRequired();

        // A key is unique across the whole table, not only within its group.
        builder.HasIndex(item => item.Key).IsUnique();
        // This index is not unique. It serves queries that filter by group and then by key.
        builder.HasIndex(item => new { item.Group, item.Key });
    }
}
