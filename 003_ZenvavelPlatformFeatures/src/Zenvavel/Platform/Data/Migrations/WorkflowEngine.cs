using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Zenvavel.Platform.Data.Migrations;

public partial class WorkflowEngine : Migration
{
    /// <summary>
    /// Rolls back the workflow engine schema by dropping its three tables.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Run entries go first, before the run tables they belong to.
        migrationBuilder.DropTable("WorkflowRunEntries");
        migrationBuilder.DropTable("Workflows");
        migrationBuilder.DropTable("WorkflowRuns");
    }
}
