using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;


#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class BackupSchedules : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops every stored schedule row along with the table.
            migrationBuilder.DropTable(
                name: "BackupSchedules");

            // The index covers ScheduleId, so it is dropped before that column is removed.
            migrationBuilder.DropIndex(
                name: "IX_Backups_ScheduleId_StartedOnUtc",
                table: "Backups");

            // Dropping this column discards every backup's schedule reference; rolling forward
            // again will not restore those values.
            migrationBuilder.DropColumn(
                name: "ScheduleId",
                table: "Backups");
        }
    }
}
