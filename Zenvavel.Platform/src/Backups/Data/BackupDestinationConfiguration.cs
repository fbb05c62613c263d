/*
 * Maps the BackupDestination entity to the BackupDestinations table, caps the length of its text
 * columns, marks name and provider id as required, and indexes the enabled flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Data;

internal sealed class BackupDestinationConfiguration : IEntityTypeConfiguration<BackupDestination>
{
    public void Configure(EntityTypeBuilder<BackupDestination> builder)
    {
        builder.ToTable("BackupDestinations");

        builder.Property(destination => destination.Name).HasMaxLength(128).IsRequired();
        builder.Property(destination => destination.ProviderId).HasMaxLength(32).IsRequired();
        // nvarchar(max) is a SQL Server column type, so the settings JSON has no length cap,
        // unlike the other strings here.
        builder.Property(destination => destination.SettingsJson).HasColumnType("nvarchar(max)");
        builder.Property(destination => destination.LastTestError).HasMaxLength(1000);

        builder.HasIndex(destination => destination.IsEnabled);
    }
}
