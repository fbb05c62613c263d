/*
 * Entity Framework Core mappings for permissions and for the two grant tables that link them to
 * roles and to users. Each grant table has a composite key of owner and permission, so one role or
 * user can hold a given permission at most once. Each grant table also has a required link to the
 * permission and one to its owner, and both links cascade.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Data;

internal sealed class PermissionConfiguration : IEntityTypeConfiguration<Permission>
{
    public void Configure(EntityTypeBuilder<Permission> builder)
    {
        builder.ToTable("Permissions");

        // IsRequired makes these columns non-nullable, so a permission saved with any of these
        // three values null is rejected by the database, and values longer than the limit do not
        // fit the column.
        builder.Property(permission => permission.SystemName).HasMaxLength(256).IsRequired();
        builder.Property(permission => permission.DisplayName).HasMaxLength(256).IsRequired();
        builder.Property(permission => permission.Category).HasMaxLength(128).IsRequired();

        // Grants refer to permissions by Id; the system name stays unique.
        builder.HasIndex(permission => permission.SystemName).IsUnique();
        // This index is not unique, since many permissions share one category. It serves lookups
        // that filter by category.
        builder.HasIndex(permission => permission.Category);
    }
}

/// <summary>A role's grants go with the role or the permission.</summary>
internal sealed class RolePermissionConfiguration : IEntityTypeConfiguration<RolePermission>
{
    public void Configure(EntityTypeBuilder<RolePermission> builder)
    {
        builder.ToTable("RolePermissions");
        // With this key, granting the same permission to the same role twice is a key conflict,
        // not a second row.
        builder.HasKey(grant => new { grant.RoleId, grant.PermissionId });

        builder.HasOne(grant => grant.Permission).WithMany(permission => permission.RolePermissions)
            .HasForeignKey(grant => grant.PermissionId).OnDelete(DeleteBehavior.Cascade);
        // The role end is mapped without navigations on either side, so the link exists only as
        // the RoleId foreign key and its cascade.
        builder.HasOne<AppRole>().WithMany().HasForeignKey(grant => grant.RoleId).OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>A user's direct grants go with the user or the permission.</summary>
internal sealed class UserPermissionConfiguration : IEntityTypeConfiguration<UserPermission>
{
    public void Configure(EntityTypeBuilder<UserPermission> builder)
    {
        builder.ToTable("UserPermissions");
        // The key works the same way as RolePermissions: one row per user and permission.
        builder.HasKey(grant => new { grant.UserId, grant.PermissionId });

        builder.HasOne(grant => grant.Permission).WithMany(permission => permission.UserPermissions)
            .HasForeignKey(grant => grant.PermissionId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne<AppUser>().WithMany().HasForeignKey(grant => grant.UserId).OnDelete(DeleteBehavior.Cascade);
    }
}
