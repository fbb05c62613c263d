/*
 * Maps BackupRecord to the Backups table. It bounds the length of each text column, stores the
 * three enum properties as their names in short string columns, and declares four indexes, one of
 * them unique on the file name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Data;

internal sealed class BackupRecordConfiguration : IEntityTypeConfiguration<BackupRecord>
{
    public void Configure(EntityTypeBuilder<BackupRecord> builder)
    {
        builder.ToTable("Backups");

        builder.Property(record => record.FileName).HasMaxLength(255).IsRequired();
        builder.Property(record => record.Segments).HasMaxLength(512);
        builder.Property(record => record.Note).HasMaxLength(500);
        builder.Property(record => record.ErrorMessage).HasMaxLength(2000);
        builder.Property(record => record.ProductVersion).HasMaxLength(32);
        builder.Property(record => record.RemoteReference).HasMaxLength(1024);
        builder.Property(record => record.StartedBy).HasMaxLength(256);
        builder.Property(record => record.ManifestJson).HasColumnType("nvarchar(max)");

        // HasConversion<string> writes the enum member's name rather than its number, so every
        // member name of these enums must fit within 16 characters.
        builder.Property(record => record.Kind).HasConversion<string>().HasMaxLength(16);
        builder.Property(record => record.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(record => record.Destination).HasConversion<string>().HasMaxLength(16);

        builder.HasIndex(record => record.StartedOnUtc);
        builder.HasIndex(record => new { record.Status, record.StartedOnUtc });
        // Two history rows cannot share a file name, and the database rejects an insert with a
        // duplicate name.
        builder.HasIndex(record => record.FileName).IsUnique();
        // Pairs the schedule with the start time, so one schedule's runs can be looked up in time
        // order.
        builder.HasIndex(record => new { record.ScheduleId, record.StartedOnUtc });
    }
}
