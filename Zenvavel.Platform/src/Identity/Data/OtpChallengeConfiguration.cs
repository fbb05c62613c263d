using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Data;

internal sealed class OtpChallengeConfiguration : IEntityTypeConfiguration<OtpChallenge>
{
    public void Configure(EntityTypeBuilder<OtpChallenge> builder)
    {
        builder.ToTable("OtpChallenges");

        builder.Property(challenge => challenge.Recipient).HasMaxLength(256).IsRequired();
        builder.Property(challenge => challenge.Purpose).HasMaxLength(64).IsRequired();
        // CodeHash and Salt are required and capped at 64 characters each.
        builder.Property(challenge => challenge.CodeHash).HasMaxLength(64).IsRequired();
        builder.Property(challenge => challenge.Salt).HasMaxLength(64).IsRequired();
        // The key is optional. The filter excludes nulls from the unique index, so any number of
        // challenges may have no key.
        builder.Property(challenge => challenge.IdempotencyKey).HasMaxLength(128);
        // 64 characters fits the longest IPv6 text form, which is 45 characters.
        builder.Property(challenge => challenge.IpAddress).HasMaxLength(64);

        // A retry with the same key finds the challenge it already issued.
        builder.HasIndex(challenge => challenge.IdempotencyKey)
            .IsUnique()
            .HasFilter("[IdempotencyKey] IS NOT NULL")
            .HasDatabaseName("UX_OtpChallenges_IdempotencyKey");
        // Serves the per-recipient creation limit.
        builder.HasIndex(challenge => new { challenge.Recipient, challenge.Purpose, challenge.CreatedOnUtc });
    }
}
