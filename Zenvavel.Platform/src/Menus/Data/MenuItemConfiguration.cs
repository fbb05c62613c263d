/*
 * Maps MenuItem to MenuItems. MegaKind is stored as an int, and ParentId is a self-reference.
 * Indexes serve ordered reads per menu and lookups by source type and object id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Menus.Domain;

namespace Zenvavel.Platform.Features.Menus.Data;

internal sealed class MenuItemConfiguration : IEntityTypeConfiguration<MenuItem>
{
    public void Configure(EntityTypeBuilder<MenuItem> builder)
    {
        builder.ToTable("MenuItems");
        // Rows inserted without a SourceType get "custom" from the database default.
        builder.Property(item => item.SourceType).HasMaxLength(64).IsRequired().HasDefaultValue("custom");
        builder.Property(item => item.Target).HasMaxLength(32);
        builder.Property(item => item.Icon).HasMaxLength(128);
        builder.Property(item => item.CssClasses).HasMaxLength(256);
        builder.Property(item => item.Rel).HasMaxLength(128);
        builder.Property(item => item.MegaKind).HasConversion<int>();
        // Restrict blocks deleting an item while another item still names it as parent. Children
        // must be removed or re-parented first.
        builder.HasOne<MenuItem>().WithMany().HasForeignKey(item => item.ParentId).OnDelete(DeleteBehavior.Restrict);
        builder.HasIndex(item => new { item.MenuId, item.Order });
        builder.HasIndex(item => new { item.SourceType, item.ObjectId });
    }
}
