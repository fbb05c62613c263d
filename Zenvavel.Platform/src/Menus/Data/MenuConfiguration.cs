/*
 * Maps Menu to the Menus table with length limits on its text columns and a unique SystemName. Its
 * items are linked one-to-many and their rows are deleted along with the menu.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Menus.Domain;

namespace Zenvavel.Platform.Features.Menus.Data;

internal sealed class MenuConfiguration : IEntityTypeConfiguration<Menu>
{
    public void Configure(EntityTypeBuilder<Menu> builder)
    {
        builder.ToTable("Menus");
        builder.Property(menu => menu.Name).HasMaxLength(128).IsRequired();
        builder.Property(menu => menu.SystemName).HasMaxLength(64).IsRequired();
        builder.Property(menu => menu.Description).HasMaxLength(512);
        // Inserting or updating a menu with a SystemName already in use fails at the database.
        builder.HasIndex(menu => menu.SystemName).IsUnique();

        builder.HasMany(menu => menu.Items)
            .WithOne()
            .HasForeignKey(item => item.MenuId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
