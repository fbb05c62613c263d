/*
 * Maps the link between a display location and a menu. The unique LocationId lets each location
 * hold at most one menu, while a menu may fill several locations. Deleting a menu removes its
 * assignments.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Menus.Domain;

namespace Zenvavel.Platform.Features.Menus.Data;

internal sealed class MenuLocationAssignmentConfiguration : IEntityTypeConfiguration<MenuLocationAssignment>
{
    public void Configure(EntityTypeBuilder<MenuLocationAssignment> builder)
    {
        builder.ToTable("MenuLocationAssignments");
        builder.Property(assignment => assignment.LocationId).HasMaxLength(64).IsRequired();
        builder.HasIndex(assignment => assignment.LocationId).IsUnique();
        builder.HasOne<Menu>().WithMany().HasForeignKey(assignment => assignment.MenuId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
