using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class BackupHistory : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the Backups table with every stored backup record; the rows
            // cannot be recovered.
            migrationBuilder.DropTable(
                name: "Backups");
        }
    }
}
