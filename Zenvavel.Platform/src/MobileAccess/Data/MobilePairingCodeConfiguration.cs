/*
 * Maps MobilePairingCode to the MobilePairingCodes table, with required name, hash and hint
 * columns, and indexes for lookup by hash and by creation or expiry time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.MobileAccess.Domain;

namespace Zenvavel.Platform.Features.MobileAccess.Data;

internal sealed class MobilePairingCodeConfiguration : IEntityTypeConfiguration<MobilePairingCode>
{
    public void Configure(EntityTypeBuilder<MobilePairingCode> builder)
    {
        builder.ToTable("MobilePairingCodes");

        builder.Property(code => code.Name).HasMaxLength(128).IsRequired();
        builder.Property(code => code.CodeHash).HasMaxLength(64).IsRequired();
        builder.Property(code => code.DisplayHint).HasMaxLength(64).IsRequired();
        builder.Property(code => code.ConsumedIp).HasMaxLength(64);

        // A presented code can be found by its hash alone, and a second code with the same hash
        // cannot be stored.
        builder.HasIndex(code => code.CodeHash).IsUnique();
        builder.HasIndex(code => code.CreatedOnUtc);
        // This index backs queries on expiry, the time that IsUsable compares against.
        builder.HasIndex(code => code.ExpiresOnUtc);
    }
}
