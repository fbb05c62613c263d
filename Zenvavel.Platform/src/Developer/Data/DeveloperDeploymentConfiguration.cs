/*
 * Maps the deployment history entity to the DeveloperDeployments table, capping string column
 * lengths, requiring only Kind among the strings, and indexing by time and by package plus time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Developer.Domain;

namespace Zenvavel.Platform.Features.Developer.Data;

internal sealed class DeveloperDeploymentConfiguration : IEntityTypeConfiguration<DeveloperDeployment>
{
    public void Configure(EntityTypeBuilder<DeveloperDeployment> builder)
    {
        builder.ToTable("DeveloperDeployments");

        builder.Property(entry => entry.Kind).HasMaxLength(16).IsRequired();
        builder.Property(entry => entry.TokenName).HasMaxLength(128);
        builder.Property(entry => entry.PackageId).HasMaxLength(64);
        builder.Property(entry => entry.Version).HasMaxLength(32);
        builder.Property(entry => entry.PreviousVersion).HasMaxLength(32);
        builder.Property(entry => entry.SignerFingerprint).HasMaxLength(32);
        builder.Property(entry => entry.Message).HasMaxLength(1000);
        builder.Property(entry => entry.Ip).HasMaxLength(64);

        // Outcome is stored as its enum member name, not its number, so renaming a member changes
        // what existing rows must match.
        builder.Property(entry => entry.Outcome).HasConversion<string>().HasMaxLength(16);

        // RecentAsync sorts on this column in descending order and takes at most 200 rows.
        builder.HasIndex(entry => entry.OccurredOnUtc);
        builder.HasIndex(entry => new { entry.PackageId, entry.OccurredOnUtc });
    }
}
