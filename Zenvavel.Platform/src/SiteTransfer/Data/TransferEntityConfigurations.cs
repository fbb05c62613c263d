/*
 * Maps the grant and session entities to the TransferGrants and TransferSessions tables for Entity
 * Framework Core. It caps text column lengths, requires the grant's name, code hash and display
 * hint, stores session direction and status as text, and adds indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.SiteTransfer.Domain;

namespace Zenvavel.Platform.Features.SiteTransfer.Data;

/// <summary>Schema for the two transfer-state tables.</summary>
internal sealed class TransferGrantConfiguration : IEntityTypeConfiguration<TransferGrant>
{
    public void Configure(EntityTypeBuilder<TransferGrant> builder)
    {
        builder.ToTable("TransferGrants");
        builder.Property(g => g.Name).HasMaxLength(128).IsRequired();
        builder.Property(g => g.CodeHash).HasMaxLength(64).IsRequired();
        builder.Property(g => g.DisplayHint).HasMaxLength(64).IsRequired();
        builder.Property(g => g.AllowedSegments).HasMaxLength(512);
        builder.Property(g => g.ConsumedIp).HasMaxLength(64);
        builder.Property(g => g.PeerHost).HasMaxLength(256);
        // A unique index on the code digest makes saving a second grant with the same hash fail,
        // so each digest resolves to at most one grant.
        builder.HasIndex(g => g.CodeHash).IsUnique();
        builder.HasIndex(g => g.ExpiresOnUtc);
    }
}

internal sealed class TransferSessionConfiguration : IEntityTypeConfiguration<TransferSession>
{
    public void Configure(EntityTypeBuilder<TransferSession> builder)
    {
        builder.ToTable("TransferSessions");
        builder.Property(s => s.ProtectedSessionKey).HasMaxLength(1024);
        builder.Property(s => s.RemoteUrl).HasMaxLength(512);
        builder.Property(s => s.RemoteHost).HasMaxLength(256);
        builder.Property(s => s.FileName).HasMaxLength(255);
        builder.Property(s => s.Sha256).HasMaxLength(64);
        builder.Property(s => s.Segments).HasMaxLength(512);
        builder.Property(s => s.ErrorMessage).HasMaxLength(2000);
        builder.Property(s => s.StartedBy).HasMaxLength(256);
        // Enum values are stored as their member names, at most 16 characters, so renaming a
        // member leaves existing rows with text that no longer maps.
        builder.Property(s => s.Direction).HasConversion<string>().HasMaxLength(16);
        builder.Property(s => s.Status).HasConversion<string>().HasMaxLength(16);
        builder.HasIndex(s => s.StartedOnUtc);
        // With Direction leading, this index serves lookups filtered by direction and ordered by
        // start time.
        builder.HasIndex(s => new { s.Direction, s.StartedOnUtc });
        builder.HasIndex(s => new { s.Status, s.LastActivityUtc });
    }
}
