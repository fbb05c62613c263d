using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Data;

internal sealed class ApiRefreshTokenConfiguration : IEntityTypeConfiguration<ApiRefreshToken>
{
    public void Configure(EntityTypeBuilder<ApiRefreshToken> builder)
    {
        builder.ToTable("ApiRefreshTokens");

        // Length 64 fits the hex SHA-256 hash of the token.
        builder.Property(token => token.TokenHash).HasMaxLength(64).IsRequired();
        builder.Property(token => token.SecurityStampFingerprint).HasMaxLength(128).IsRequired();
        builder.Property(token => token.RevokedReason).HasMaxLength(128);
        builder.Property(token => token.CreatedIp).HasMaxLength(64);
        builder.Property(token => token.CreatedUserAgent).HasMaxLength(512);

        // A presented token is found by its hash; rotation revokes by family, user or device.
        builder.HasIndex(token => token.TokenHash).IsUnique();
        builder.HasIndex(token => token.FamilyId);
        builder.HasIndex(token => token.UserId);
        builder.HasIndex(token => token.DeviceId);
    }
}
