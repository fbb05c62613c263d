/*
 * Maps per-language item text to MenuItemTranslations. Each translation is tied to its item by
 * MenuItemId with cascade delete, so translations go away with the item.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Menus.Domain;

namespace Zenvavel.Platform.Features.Menus.Data;

internal sealed class MenuItemTranslationConfiguration : IEntityTypeConfiguration<MenuItemTranslation>
{
    public void Configure(EntityTypeBuilder<MenuItemTranslation> builder)
    {
        builder.ToTable("MenuItemTranslations");
        // Culture is required and capped at 16 characters. Label is required and capped at 256.
        builder.Property(translation => translation.Culture).HasMaxLength(16).IsRequired();
        builder.Property(translation => translation.Label).HasMaxLength(256).IsRequired();
        builder.Property(translation => translation.Url).HasMaxLength(1024);
        builder.Property(translation => translation.Title).HasMaxLength(256);
        builder.Property(translation => translation.Description).HasMaxLength(512);
        builder.HasOne<MenuItem>().WithMany(item => item.Translations)
            .HasForeignKey(translation => translation.MenuItemId).OnDelete(DeleteBehavior.Cascade);
        // At most one translation per item and language. A second row for the same pair fails on
        // insert.
        builder.HasIndex(translation => new { translation.MenuItemId, translation.LanguageId }).IsUnique();
        // This index is not unique, so the same label may appear on many items within one culture.
        builder.HasIndex(translation => new { translation.Culture, translation.Label });
        builder.HasIndex(translation => translation.LanguageId);
    }
}
