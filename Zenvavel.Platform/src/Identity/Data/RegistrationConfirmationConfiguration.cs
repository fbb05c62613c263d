/*
 * Maps registration confirmation rows. Channel, destination, secret hash and salt are required and
 * bounded in length, while the IP address has a length limit but is not marked required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Data;

internal sealed class RegistrationConfirmationConfiguration : IEntityTypeConfiguration<RegistrationConfirmation>
{
    public void Configure(EntityTypeBuilder<RegistrationConfirmation> builder)
    {
        builder.ToTable("RegistrationConfirmations");

        builder.Property(confirmation => confirmation.Channel).HasMaxLength(32).IsRequired();
        builder.Property(confirmation => confirmation.Destination).HasMaxLength(256).IsRequired();
        builder.Property(confirmation => confirmation.SecretHash).HasMaxLength(64).IsRequired();
        builder.Property(confirmation => confirmation.Salt).HasMaxLength(64).IsRequired();
        builder.Property(confirmation => confirmation.IpAddress).HasMaxLength(64);

        // Live rows are enumerated per user and purpose; a link is found by its hash.
        builder.HasIndex(confirmation => new { confirmation.UserId, confirmation.Purpose });
        // The hash index is not unique, so the database does not reject two rows that carry the
        // same hash.
        builder.HasIndex(confirmation => confirmation.SecretHash);
    }
}
