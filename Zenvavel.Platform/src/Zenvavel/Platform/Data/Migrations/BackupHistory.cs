/*
 * Defines a schema step for PlatformDbContext that adds a Backups table, one row per backup run
 * with its file, kind, status, size, encryption flag, destination, remote reference, timing and
 * audit columns. Up creates the table and three indexes on it. Down undoes this by dropping the
 * table. EF Core runs Up when migrating forward past this step and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260824000000_BackupHistory")]
    public partial class BackupHistory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Kind, Status and Destination are stored as text of at most 16 characters.
            // CompletedOnUtc, ErrorMessage and RemoteReference are nullable, so a row can be
            // written at start and filled in later. DurationSeconds is not nullable, so every
            // insert needs a value for it.
            migrationBuilder.CreateTable(
                name: "Backups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    SizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    IsEncrypted = table.Column<bool>(type: "bit", nullable: false),
                    ManifestJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Segments = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                    ProductVersion = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Destination = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    RemoteReference = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    RemoteTargetId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Note = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    IsAutomatic = table.Column<bool>(type: "bit", nullable: false),
                    ErrorMessage = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    StartedBy = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    StartedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CompletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    DurationSeconds = table.Column<int>(type: "int", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // The key is a Guid with no database default, so each insert must supply the
                    // Id.
                    table.PrimaryKey("PK_Backups", x => x.Id);
                });

            // Because this index is unique, inserting a second row with an existing FileName fails
            // with a constraint violation rather than adding a duplicate.
            migrationBuilder.CreateIndex(
                name: "IX_Backups_FileName",
                table: "Backups",
                column: "FileName",
                unique: true);

            // Serves lookups and ordering by start time across all statuses.
            migrationBuilder.CreateIndex(
                name: "IX_Backups_StartedOnUtc",
                table: "Backups",
                column: "StartedOnUtc");

            // Status leads the key, so a query filtering on one status and ordering by
            // StartedOnUtc can seek to that status and read rows already in time order.
            migrationBuilder.CreateIndex(
                name: "IX_Backups_Status_StartedOnUtc",
                table: "Backups",
                columns: new[] { "Status", "StartedOnUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its three indexes and every stored backup row, so
            // reverting loses that history.
            migrationBuilder.DropTable(
                name: "Backups");
        }
    }
}
