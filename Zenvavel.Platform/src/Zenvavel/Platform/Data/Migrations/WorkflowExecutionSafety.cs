/*
 * Reverses a schema change by removing the WorkflowEffectOutbox table, two indexes on Users and
 * OtpChallenges, and the lease and idempotency-key columns on WorkflowRuns, Users and
 * OtpChallenges.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class WorkflowExecutionSafety : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards any rows it still holds.
            migrationBuilder.DropTable(
                name: "WorkflowEffectOutbox");

            // Indexes are dropped before the columns below, since an index still covering a column
            // can block dropping it.
            migrationBuilder.DropIndex(
                name: "UX_Users_RegistrationIdempotencyKey",
                table: "Users");

            migrationBuilder.DropIndex(
                name: "UX_OtpChallenges_IdempotencyKey",
                table: "OtpChallenges");

            // Both execution-lease columns leave WorkflowRuns together.
            migrationBuilder.DropColumn(
                name: "ExecutionLeaseExpiresOnUtc",
                table: "WorkflowRuns");

            migrationBuilder.DropColumn(
                name: "ExecutionLeaseId",
                table: "WorkflowRuns");

            migrationBuilder.DropColumn(
                name: "RegistrationIdempotencyKey",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "IdempotencyKey",
                table: "OtpChallenges");
        }
    }
}
