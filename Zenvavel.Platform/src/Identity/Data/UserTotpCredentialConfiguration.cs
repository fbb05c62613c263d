/*
 * Maps a user's TOTP credential and its recovery codes. The credential's key is also its foreign
 * key to the user, which gives a one-to-one link. Each recovery code points at the credential
 * through that same UserId. Deleting a user therefore removes the credential and then its codes,
 * through two cascade steps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Data;

/// <summary>One credential row per user, keyed by the user.</summary>
internal sealed class UserTotpCredentialConfiguration : IEntityTypeConfiguration<UserTotpCredential>
{
    public void Configure(EntityTypeBuilder<UserTotpCredential> builder)
    {
        builder.ToTable("UserTotpCredentials");
        builder.HasKey(credential => credential.UserId);

        // IsRowVersion makes the database update this value on every write and makes EF check it.
        // A save made from a stale copy throws DbUpdateConcurrencyException instead of overwriting
        // the newer row.
        builder.Property(credential => credential.RowVersion).IsRowVersion();
        builder.HasOne<AppUser>().WithOne().HasForeignKey<UserTotpCredential>(credential => credential.UserId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>Recovery codes hang off the user's credential and go with it.</summary>
internal sealed class UserTotpRecoveryCodeConfiguration : IEntityTypeConfiguration<UserTotpRecoveryCode>
{
    public void Configure(EntityTypeBuilder<UserTotpRecoveryCode> builder)
    {
        builder.ToTable("UserTotpRecoveryCodes");

        builder.Property(code => code.CodeFingerprint).HasMaxLength(128).IsRequired();

        // Unique per user and fingerprint: a user cannot hold the same code twice, while different
        // users may hold equal fingerprints.
        builder.HasIndex(code => new { code.UserId, code.CodeFingerprint }).IsUnique();
        // UserId here references the credential's key, not the user table directly. A code row
        // therefore needs an existing credential for that user.
        builder.HasOne<UserTotpCredential>().WithMany().HasForeignKey(code => code.UserId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
