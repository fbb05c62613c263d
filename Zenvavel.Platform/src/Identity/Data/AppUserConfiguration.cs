using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Data;

internal sealed class AppUserConfiguration : IEntityTypeConfiguration<AppUser>
{
    public void Configure(EntityTypeBuilder<AppUser> builder)
    {
        builder.ToTable("Users");

        builder.Property(user => user.DisplayName).HasMaxLength(256);
        builder.Property(user => user.FirstName).HasMaxLength(80);
        builder.Property(user => user.LastName).HasMaxLength(100);
        builder.Property(user => user.NationalCode).HasMaxLength(10);
        builder.Property(user => user.RegistrationIdempotencyKey).HasMaxLength(128);
        // Rows inserted without a source read as a local account.
        builder.Property(user => user.RegistrationSource).HasMaxLength(32).IsRequired().HasDefaultValue("local");

        // One account per national code; users without one are not limited.
        builder.HasIndex(user => user.NationalCode).IsUnique().HasFilter("[NationalCode] IS NOT NULL");
        // A retried registration resolves to the account its key already made.
        builder.HasIndex(user => user.RegistrationIdempotencyKey)
            .IsUnique()
            .HasFilter("[RegistrationIdempotencyKey] IS NOT NULL")
            .HasDatabaseName("UX_Users_RegistrationIdempotencyKey");
        builder.HasIndex(user => user.RegistrationSource).HasDatabaseName("IX_Users_RegistrationSource");
        builder.HasIndex(user => user.RegistrationConfirmedOnUtc);
    }
}
