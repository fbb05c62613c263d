/*
 * Adds backup schedules to the schema as an EF Core migration. Up creates the BackupSchedules
 * table and its lookup index, then adds a nullable ScheduleId column and an index to the existing
 * Backups table. Down removes the same objects. No foreign key links Backups.ScheduleId to
 * BackupSchedules, so the tables are created and dropped independently.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // RowVersion uses SQL Server's rowversion type, which the database changes on every
            // insert and update. rowVersion: true makes EF use it as a concurrency token, so an
            // update based on a stale copy of a schedule fails instead of overwriting.
            migrationBuilder.CreateTable(
                name: "BackupSchedules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Format = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    Tables = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExcludeLogTables = table.Column<bool>(type: "bit", nullable: false),
                    Compression = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: true),
                    ProtectedPassphrase = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    NotifyEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    NextRunUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastRunUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastStatus = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: true),
                    LastError = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    ConsecutiveFailures = table.Column<int>(type: "int", nullable: false),
                    RunCount = table.Column<int>(type: "int", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RecurrenceKind = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    IntervalMinutes = table.Column<int>(type: "int", nullable: false),
                    TimeOfDayMinutes = table.Column<int>(type: "int", nullable: false),
                    Days = table.Column<int>(type: "int", nullable: false),
                    DayOfMonth = table.Column<int>(type: "int", nullable: false),
                    RetentionCount = table.Column<int>(type: "int", nullable: false),
                    Segments = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                    NotifyOnFailure = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key; Name has no unique constraint, so two schedules can
                    // share a name.
                    table.PrimaryKey("PK_BackupSchedules", x => x.Id);
                });

            // IsEnabled comes first, so a lookup for IsEnabled = 1 can seek to that block and read
            // NextRunUtc in sorted order, for example to find enabled schedules due by now.
            migrationBuilder.CreateIndex(
                name: "IX_BackupSchedules_IsEnabled_NextRunUtc",
                table: "BackupSchedules",
                columns: new[] { "IsEnabled", "NextRunUtc" });

            // The column is nullable so it can be added to a Backups table that already holds
            // rows; those rows get null.
            migrationBuilder.AddColumn<Guid>(
                name: "ScheduleId",
                table: "Backups",
                type: "uniqueidentifier",
                nullable: true);

            // Assumes Backups already has a StartedOnUtc column; each schedule's backups are
            // grouped with their start times in order.
            migrationBuilder.CreateIndex(
                name: "IX_Backups_ScheduleId_StartedOnUtc",
                table: "Backups",
                columns: new[] { "ScheduleId", "StartedOnUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BackupSchedules");

            // This must run before DropColumn, because SQL Server won't drop a column that an
            // index still references.
            migrationBuilder.DropIndex(
                name: "IX_Backups_ScheduleId_StartedOnUtc",
                table: "Backups");

            // Every backup loses its link to a schedule; reapplying Up brings the column back as
            // null for all rows.
            migrationBuilder.DropColumn(
                name: "ScheduleId",
                table: "Backups");
        }
    }
}
