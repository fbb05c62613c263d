/*
 * Maps the workflow definition, run, run-entry and effect-outbox entities onto SQL Server tables
 * through Entity Framework Core configuration classes. Each class sets column lengths, stores
 * status enums as text, and marks RowVersion as a rowversion concurrency token, so saving over a
 * row that changed since it was read fails instead of overwriting it. A run owns its entries and
 * outbox effects through foreign keys with cascade delete. Filtered and unique indexes set which
 * rows lookups cover and which duplicates the database rejects.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Features.Workflows.Domain;

namespace Zenvavel.Platform.Features.Workflows.Data;

internal sealed class WorkflowDefinitionConfiguration : IEntityTypeConfiguration<WorkflowDefinition>
{
    public void Configure(EntityTypeBuilder<WorkflowDefinition> builder)
    {
        builder.ToTable("Workflows");

        builder.Property(definition => definition.Kind).HasMaxLength(128).IsRequired();
        builder.Property(definition => definition.Name).HasMaxLength(200).IsRequired();
        builder.Property(definition => definition.Description).HasMaxLength(1000);
        builder.Property(definition => definition.GraphJson).HasColumnType("nvarchar(max)");
        // Status is stored as the enum member name, limited to 16 characters, so renaming a member
        // changes what stored rows mean and needs a data migration.
        builder.Property(definition => definition.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(definition => definition.RowVersion).IsRowVersion();

        // The filter is raw SQL Server text covering only rows with IsActive = 1 and IsDeleted =
        // 0, so it must be kept in step with those column names.
        builder.HasIndex(definition => new { definition.Kind, definition.IsActive })
            .HasDatabaseName("IX_Workflows_Kind_Active")
            .HasFilter("[IsActive] = 1 AND [IsDeleted] = 0");

        // Unique: a series can hold each Version number only once, so inserting a duplicate
        // version fails at the database.
        builder.HasIndex(definition => new { definition.SeriesId, definition.Version })
            .IsUnique()
            .HasDatabaseName("IX_Workflows_Series_Version");
        builder.HasIndex(definition => definition.SeriesId);
    }
}

internal sealed class WorkflowRunConfiguration : IEntityTypeConfiguration<WorkflowRun>
{
    public void Configure(EntityTypeBuilder<WorkflowRun> builder)
    {
        builder.ToTable("WorkflowRuns");

        builder.Property(run => run.DefinitionKey).HasMaxLength(128).IsRequired();
        builder.Property(run => run.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(run => run.CurrentNodeId).HasMaxLength(64);
        builder.Property(run => run.WaitingFor).HasMaxLength(64);
        builder.Property(run => run.VariablesJson).HasColumnType("nvarchar(max)");
        builder.Property(run => run.Outcome).HasMaxLength(128);
        builder.Property(run => run.FaultCode).HasMaxLength(128);
        builder.Property(run => run.FaultMessage).HasMaxLength(1000);
        builder.Property(run => run.CorrelationKey).HasMaxLength(256);
        builder.Property(run => run.IpHash).HasMaxLength(64);
        builder.Property(run => run.RowVersion).IsRowVersion();

        // Deleting a run cascades to its entries and outbox effects; WithOne() with no argument
        // leaves the child with only the WorkflowRunId key and no navigation back to the run.
        builder.HasMany(run => run.Entries).WithOne().HasForeignKey(entry => entry.WorkflowRunId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(run => run.Effects).WithOne().HasForeignKey(effect => effect.WorkflowRunId)
            .OnDelete(DeleteBehavior.Cascade);

        // The filter matches the text 'Running' and 'Suspended', which works only because Status
        // is stored as its enum name; renaming those members leaves runs out of this index.
        builder.HasIndex(run => new { run.DefinitionKey, run.CorrelationKey, run.Status })
            .HasDatabaseName("IX_WorkflowRuns_Correlation_Active")
            .HasFilter("[Status] IN ('Running', 'Suspended')");

        builder.HasIndex(run => run.ExpiresOnUtc).HasDatabaseName("IX_WorkflowRuns_Expires");
        builder.HasIndex(run => run.CompletedOnUtc).HasDatabaseName("IX_WorkflowRuns_Completed");
        builder.HasIndex(run => new { run.Status, run.DefinitionKey }).HasDatabaseName("IX_WorkflowRuns_Status_Kind");
        builder.HasIndex(run => new { run.DefinitionId, run.StartedOnUtc });
    }
}

internal sealed class WorkflowEffectOutboxConfiguration : IEntityTypeConfiguration<WorkflowEffectOutbox>
{
    public void Configure(EntityTypeBuilder<WorkflowEffectOutbox> builder)
    {
        builder.ToTable("WorkflowEffectOutbox");

        builder.Property(effect => effect.IdempotencyKey).HasMaxLength(128).IsRequired();
        builder.Property(effect => effect.Kind).HasMaxLength(128).IsRequired();
        builder.Property(effect => effect.ProtectedPayload).HasColumnType("nvarchar(max)");
        builder.Property(effect => effect.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(effect => effect.LastError).HasMaxLength(1000);
        builder.Property(effect => effect.RowVersion).IsRowVersion();

        // Enqueueing a second effect with an existing IdempotencyKey fails on insert rather than
        // adding another row.
        builder.HasIndex(effect => effect.IdempotencyKey).IsUnique()
            .HasDatabaseName("UX_WorkflowEffectOutbox_IdempotencyKey");
        // Supports finding effects in a given status whose AvailableOnUtc has been reached.
        builder.HasIndex(effect => new { effect.Status, effect.AvailableOnUtc }).HasDatabaseName("IX_WorkflowEffectOutbox_Due");
        builder.HasIndex(effect => effect.DeliveryLeaseExpiresOnUtc).HasDatabaseName("IX_WorkflowEffectOutbox_LeaseExpiry");
    }
}

internal sealed class WorkflowRunEntryConfiguration : IEntityTypeConfiguration<WorkflowRunEntry>
{
    public void Configure(EntityTypeBuilder<WorkflowRunEntry> builder)
    {
        builder.ToTable("WorkflowRunEntries");

        builder.Property(entry => entry.NodeId).HasMaxLength(64);
        builder.Property(entry => entry.Code).HasMaxLength(64).IsRequired();
        builder.Property(entry => entry.Message).HasMaxLength(1000).IsRequired();

        // Keeps one run's entries in OccurredOnUtc order.
        builder.HasIndex(entry => new { entry.WorkflowRunId, entry.OccurredOnUtc });
    }
}
