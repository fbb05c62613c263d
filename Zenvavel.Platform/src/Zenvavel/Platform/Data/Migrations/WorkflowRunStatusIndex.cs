/*
 * An Entity Framework Core migration that adds a composite index over the Status and DefinitionKey
 * columns of the WorkflowRuns table, and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260814161350_WorkflowRunStatusIndex")]
    public partial class WorkflowRunStatusIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Status leads the column list, so the index suits lookups filtering on Status alone
            // or on Status with DefinitionKey.
            migrationBuilder.CreateIndex(
                name:   "IX_WorkflowRuns_Status_Kind",
                table:  "WorkflowRuns",
                columns: new[] { "Status", "DefinitionKey" }
            );
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Uses the same index name and table as Up, so rolling back removes exactly the index
            // Up created.
            migrationBuilder.DropIndex(
                name:   "IX_WorkflowRuns_Status_Kind",
                table:  "WorkflowRuns"
            );
        }
    }
}
