/*
 * Maps the backup schedule entity to the BackupSchedules table for Entity Framework Core, setting
 * column lengths, storing enums as text and guarding updates with a row version.
 */
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>نگاشت زمان‌بند پشتیبان‌گیری به SQL Server.</summary>
internal sealed class BackupScheduleConfiguration : IEntityTypeConfiguration<BackupSchedule>
{
    public void Configure(EntityTypeBuilder<BackupSchedule> builder)
    {
        builder.ToTable("BackupSchedules");
        builder.Property(schedule => schedule.Name).HasMaxLength(128).IsRequired();
        builder.Property(schedule => schedule.Segments).HasMaxLength(512);
        builder.Property(schedule => schedule.Tables).HasColumnType("nvarchar(max)");
        builder.Property(schedule => schedule.Compression).HasMaxLength(24);
        builder.Property(schedule => schedule.NotifyEmail).HasMaxLength(256);
        builder.Property(schedule => schedule.LastError).HasMaxLength(2000);
        builder.Property(schedule => schedule.ProtectedPassphrase).HasMaxLength(1024);
        // Kind, Format, RecurrenceKind and LastStatus are saved as member names. Renaming a member
        // breaks reading rows that hold the old name.
        builder.Property(schedule => schedule.Kind).HasConversion<string>().HasMaxLength(16);
        builder.Property(schedule => schedule.Format).HasConversion<string>().HasMaxLength(24);
        builder.Property(schedule => schedule.RecurrenceKind).HasConversion<string>().HasMaxLength(16);
        // Days is saved as its integer value, so renumbering its members changes what stored rows
        // mean.
        builder.Property(schedule => schedule.Days).HasConversion<int>();
        builder.Property(schedule => schedule.LastStatus).HasConversion<string>().HasMaxLength(16);
        // A row version makes a concurrent update to the same schedule fail with a concurrency
        // error instead of overwriting the other change.
        builder.Property(schedule => schedule.RowVersion).IsRowVersion();
        // The index leads with IsEnabled, then NextRunUtc, to suit lookups of enabled schedules
        // ordered or filtered by their next run time.
        builder.HasIndex(schedule => new { schedule.IsEnabled, schedule.NextRunUtc });
    }
}
