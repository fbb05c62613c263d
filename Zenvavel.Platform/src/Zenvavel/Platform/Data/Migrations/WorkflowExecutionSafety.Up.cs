using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260814225745_WorkflowExecutionSafety")]
    public partial class WorkflowExecutionSafety : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both lease columns are nullable, so existing runs start with no lease.
            migrationBuilder.AddColumn<Guid>(
                name: "ExecutionLeaseId",
                table: "WorkflowRuns",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ExecutionLeaseExpiresOnUtc",
                table: "WorkflowRuns",
                type: "datetimeoffset",
                nullable: true);

            // Users and OtpChallenges must already exist when this runs. Existing rows get a null
            // key, which is why the unique indexes below are filtered.
            migrationBuilder.AddColumn<string>(
                name: "RegistrationIdempotencyKey",
                table: "Users",
                type: "nvarchar(128)",
                maxLength: 128,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "IdempotencyKey",
                table: "OtpChallenges",
                type: "nvarchar(128)",
                maxLength: 128,
                nullable: true);

            // Outbox rows are deleted together with their run. The payload is stored as
            // nvarchar(max) and has no size limit.
            migrationBuilder.CreateTable(
                name: "WorkflowEffectOutbox",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkflowRunId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ProtectedPayload = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    AttemptCount = table.Column<int>(type: "int", nullable: false),
                    AvailableOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    DeliveryLeaseId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DeliveryLeaseExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CompletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowEffectOutbox", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkflowEffectOutbox_WorkflowRuns_WorkflowRunId",
                        column: x => x.WorkflowRunId,
                        principalTable: "WorkflowRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Status comes first, so a scan for rows in one status that are due by AvailableOnUtc
            // reads a single index range.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowEffectOutbox_Due",
                table: "WorkflowEffectOutbox",
                columns: new[] { "Status", "AvailableOnUtc" });

            // Supports finding deliveries whose lease has expired. Rows without a lease are
            // indexed with a null value.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowEffectOutbox_LeaseExpiry",
                table: "WorkflowEffectOutbox",
                column: "DeliveryLeaseExpiresOnUtc");

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowEffectOutbox_WorkflowRunId",
                table: "WorkflowEffectOutbox",
                column: "WorkflowRunId");

            // The key is unique across the whole table, not just per run. Inserting an effect with
            // a key that already exists fails, so a retried enqueue cannot add a second row.
            migrationBuilder.CreateIndex(
                name: "UX_WorkflowEffectOutbox_IdempotencyKey",
                table: "WorkflowEffectOutbox",
                column: "IdempotencyKey",
                unique: true);

            // Many users may have no key, but a non-null key can be used only once, so repeating a
            // registration with the same key fails on insert.
            migrationBuilder.CreateIndex(
                name: "UX_Users_RegistrationIdempotencyKey",
                table: "Users",
                column: "RegistrationIdempotencyKey",
                unique: true,
                filter: "[RegistrationIdempotencyKey] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "UX_OtpChallenges_IdempotencyKey",
                table: "OtpChallenges",
                column: "IdempotencyKey",
                unique: true,
                filter: "[IdempotencyKey] IS NOT NULL");
        }
    }
}
