/*
 * Creates the SQL Server schema for workflow definitions, their runs and each run's log entries,
 * and removes it again. Up creates WorkflowRuns first because WorkflowRunEntries has a foreign key
 * to it, then Workflows, then the entries table, and adds all indexes last. Down drops the tables
 * with the entries first, so no foreign key is left pointing at a missing table. Runs are tied to
 * definitions only by the DefinitionId and DefinitionKey values copied onto each run; no foreign
 * key joins those two tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Zenvavel.Platform.Data.Migrations;

public partial class WorkflowEngine : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // One row per run. DefinitionId is not a foreign key, so the database neither checks that
        // the definition exists nor touches runs when a Workflows row is removed. RowVersion is a
        // SQL Server rowversion, which the server changes on every insert and update.
        migrationBuilder.CreateTable(
            name: "WorkflowRuns",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                DefinitionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                DefinitionKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                DefinitionVersion = table.Column<int>(type: "int", nullable: false),
                Status = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                CurrentNodeId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                WaitingFor = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                VariablesJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Outcome = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                FaultCode = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                FaultMessage = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                CorrelationKey = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                IpHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                StartedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                UpdatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                CompletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                ExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                TotalSteps = table.Column<int>(type: "int", nullable: false),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true)
            },
            constraints: table =>
            {
                // The Guid key is not database-generated; inserts must supply Id.
                table.PrimaryKey("PK_WorkflowRuns", x => x.Id);
            });

        // Definitions are versioned: rows sharing a SeriesId are versions of one definition, told
        // apart by Version. IsDeleted and DeletedOnUtc mark rows as deleted while keeping them in
        // the table.
        migrationBuilder.CreateTable(
            name: "Workflows",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Kind = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Description = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                SeriesId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Version = table.Column<int>(type: "int", nullable: false),
                Status = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                IsActive = table.Column<bool>(type: "bit", nullable: false),
                PublishedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                PublishedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                WarningCount = table.Column<int>(type: "int", nullable: false),
                GraphJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Workflows", x => x.Id);
            });

        // Each entry belongs to exactly one run through WorkflowRunId, which cannot be null.
        migrationBuilder.CreateTable(
            name: "WorkflowRunEntries",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                WorkflowRunId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                NodeId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                Code = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                Message = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                OccurredOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                ElapsedMilliseconds = table.Column<int>(type: "int", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WorkflowRunEntries", x => x.Id);
                // Cascade means deleting a WorkflowRuns row also deletes all of its entries, so
                // purging a run needs only one delete.
                table.ForeignKey(
                    name: "FK_WorkflowRunEntries_WorkflowRuns_WorkflowRunId",
                    column: x => x.WorkflowRunId,
                    principalTable: "WorkflowRuns",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Single-column indexes on CompletedOnUtc and ExpiresOnUtc let range queries such as
        // older-than or expired-before avoid scanning the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_WorkflowRuns_Completed",
            table: "WorkflowRuns",
            column: "CompletedOnUtc");

        // Filtered index: only rows whose Status is exactly Running or Suspended are kept in it. A
        // run moves out of the index once its Status changes to anything else. The index is not
        // unique, so several active runs with the same DefinitionKey and CorrelationKey are still
        // allowed.
        migrationBuilder.CreateIndex(
            name: "IX_WorkflowRuns_Correlation_Active",
            table: "WorkflowRuns",
            columns: new[] { "DefinitionKey", "CorrelationKey", "Status" },
            filter: "[Status] IN ('Running', 'Suspended')");

        // Supports listing the runs of one definition in start order.
        migrationBuilder.CreateIndex(
            name: "IX_WorkflowRuns_DefinitionId_StartedOnUtc",
            table: "WorkflowRuns",
            columns: new[] { "DefinitionId", "StartedOnUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_WorkflowRuns_Expires",
            table: "WorkflowRuns",
            column: "ExpiresOnUtc");

        // Only rows with IsActive = 1 and IsDeleted = 0 enter this index. It is not unique, so the
        // database does not limit how many active definitions one Kind may have.
        migrationBuilder.CreateIndex(
            name: "IX_Workflows_Kind_Active",
            table: "Workflows",
            columns: new[] { "Kind", "IsActive" },
            filter: "[IsActive] = 1 AND [IsDeleted] = 0");

        migrationBuilder.CreateIndex(
            name: "IX_Workflows_SeriesId",
            table: "Workflows",
            column: "SeriesId");

        // Unique pair: with SeriesId S holding versions 1 and 2, a further row with S and 2 is
        // rejected, while S and 3 is accepted.
        migrationBuilder.CreateIndex(
            name: "IX_Workflows_Series_Version",
            table: "Workflows",
            columns: new[] { "SeriesId", "Version" },
            unique: true);

        // Orders a run's entries by time, so a run's log can be read in sequence.
        migrationBuilder.CreateIndex(
            name: "IX_WorkflowRunEntries_WorkflowRunId_OccurredOnUtc",
            table: "WorkflowRunEntries",
            columns: new[] { "WorkflowRunId", "OccurredOnUtc" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropped first because its foreign key references WorkflowRuns; dropping WorkflowRuns
        // before it would fail.
        migrationBuilder.DropTable("WorkflowRunEntries");
        migrationBuilder.DropTable("Workflows");
        migrationBuilder.DropTable("WorkflowRuns");
    }
}
