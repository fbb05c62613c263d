/*
 * Defines the SystemLog row and the EF Core mapping that stores it in the SystemLogs table. Most
 * columns are nullable. Category and Message are both required and length-capped, and Exception
 * has no maximum length. ApplySystemLogModel configures the entity on a ModelBuilder and returns
 * that same builder, so it can be chained with other model configuration. The indexes support
 * lookups by time, by level within a time range, by category and by correlation id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Framework.Infrastructure.Logging;

/// <summary>
/// A diagnostic log record.
///
/// Named <c>SystemLog</c> rather than <c>Log</c>: the website has its own <c>Log</c> entity for
/// audit and security records, and framework code should not squat on that word.
/// </summary>
public sealed class SystemLog
{
    /// <summary>
    /// Version-7 GUIDs put a timestamp in their high bits, so ids created later generally sort
    /// after earlier ones. A value the caller assigns replaces this default.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    public DateTimeOffset CreatedOnUtc { get; set; }

    /// <summary>
    /// Stored as a plain integer, so the column holds whatever number the writer assigns.
    /// </summary>
    public int Level { get; set; }

    public required string Category { get; set; }

    public int EventId { get; set; }

    public string? EventName { get; set; }

    public required string Message { get; set; }

    public string? ExceptionType { get; set; }

    /// <summary>
    /// Left without HasMaxLength below, so this column has no length limit, unlike every other
    /// string column.
    /// </summary>
    public string? Exception { get; set; }

    public string? RequestPath { get; set; }

    public string? RequestMethod { get; set; }

    public Guid? UserId { get; set; }

    public string? UserName { get; set; }

    public string? IpAddress { get; set; }

    public string? CorrelationId { get; set; }

    public string? TraceId { get; set; }

    public string? MachineName { get; set; }

}

public static class SystemLogModelExtensions
{
    public static ModelBuilder ApplySystemLogModel(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        modelBuilder.Entity<SystemLog>(builder =>
        {
            builder.ToTable("SystemLogs");
            builder.HasKey(log => log.Id);
            builder.Property(log => log.Category).HasMaxLength(256).IsRequired();
            builder.Property(log => log.EventName).HasMaxLength(128);
            // These limits exist only in the schema. The entity does not shorten values, so
            // anything that writes rows has to keep within them.
            builder.Property(log => log.Message).HasMaxLength(4000).IsRequired();
            builder.Property(log => log.ExceptionType).HasMaxLength(256);
            builder.Property(log => log.RequestPath).HasMaxLength(512);
            builder.Property(log => log.RequestMethod).HasMaxLength(16);
            builder.Property(log => log.UserName).HasMaxLength(256);
            builder.Property(log => log.IpAddress).HasMaxLength(64);
            builder.Property(log => log.CorrelationId).HasMaxLength(128);
            builder.Property(log => log.TraceId).HasMaxLength(64);
            builder.Property(log => log.MachineName).HasMaxLength(128);
            builder.HasIndex(log => log.CreatedOnUtc);
            // Level comes first, so this index serves a filter on level combined with a range or
            // sort on CreatedOnUtc.
            builder.HasIndex(log => new { log.Level, log.CreatedOnUtc });
            builder.HasIndex(log => log.Category);
            builder.HasIndex(log => log.CorrelationId);
        });

        return modelBuilder;
    }
}
