/*
 * Maps developer tokens to the DeveloperTokens table, capping column lengths and indexing for hash
 * lookup and creation-time listing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Developer.Domain;

namespace Zenvavel.Platform.Features.Developer.Data;

internal sealed class DeveloperTokenConfiguration : IEntityTypeConfiguration<DeveloperToken>
{
    public void Configure(EntityTypeBuilder<DeveloperToken> builder)
    {
        builder.ToTable("DeveloperTokens");

        builder.Property(token => token.Name).HasMaxLength(128).IsRequired();
        builder.Property(token => token.DisplayHint).HasMaxLength(64).IsRequired();
        builder.Property(token => token.LastUsedIp).HasMaxLength(64);
        // Hash writes SHA-256 as lowercase hex: 32 bytes become 64 characters, exactly this limit.
        builder.Property(token => token.TokenHash).HasMaxLength(64).IsRequired();

        // A token authenticates by hash, so the lookup is by this column.
        builder.HasIndex(token => token.TokenHash).IsUnique();
        // ListAsync orders by this column, newest first.
        builder.HasIndex(token => token.CreatedOnUtc);
    }
}
