using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations;

/// <summary>
/// Adds the <c>TransferSessions</c> and <c>TransferGrants</c> tables.
/// </summary>
public partial class SiteTransferChannel : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Grants are dropped before sessions, so keep this order if grants reference sessions.
        migrationBuilder.DropTable(
            name: "TransferGrants");

        // Dropping this discards all stored transfer sessions.
        migrationBuilder.DropTable(
            name: "TransferSessions");
    }
}
