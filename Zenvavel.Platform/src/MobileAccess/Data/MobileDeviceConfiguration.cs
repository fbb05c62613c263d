/*
 * Maps MobileDevice to the MobileDevices table through EF Core, caps the length of each string
 * column, marks the name and key columns required, and adds indexes for thumbprint lookup,
 * ordering by creation time, and per-user revocation queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.MobileAccess.Domain;

namespace Zenvavel.Platform.Features.MobileAccess.Data;

internal sealed class MobileDeviceConfiguration : IEntityTypeConfiguration<MobileDevice>
{
    public void Configure(EntityTypeBuilder<MobileDevice> builder)
    {
        builder.ToTable("MobileDevices");

        builder.Property(device => device.Name).HasMaxLength(128).IsRequired();
        builder.Property(device => device.Platform).HasMaxLength(32);
        builder.Property(device => device.DeviceModel).HasMaxLength(128);
        builder.Property(device => device.AppVersion).HasMaxLength(32);
        builder.Property(device => device.LastSeenIp).HasMaxLength(64);
        builder.Property(device => device.RevokedReason).HasMaxLength(128);
        builder.Property(device => device.PublicKey).HasMaxLength(512).IsRequired();
        builder.Property(device => device.PublicKeyThumbprint).HasMaxLength(64).IsRequired();

        // Because the index is unique, no two devices can share a thumbprint, and saving a second
        // device with an existing thumbprint fails at the database.
        builder.HasIndex(device => device.PublicKeyThumbprint).IsUnique();
        builder.HasIndex(device => device.CreatedOnUtc);
        // UserId leads this index, so it serves finding a user's devices filtered by RevokedOnUtc,
        // such as those still usable where it is null.
        builder.HasIndex(device => new { device.UserId, device.RevokedOnUtc });
    }
}
