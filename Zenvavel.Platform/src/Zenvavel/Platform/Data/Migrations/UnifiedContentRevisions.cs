/*
 * Creates a single ContentRevisions table in which a revision points to its content through a
 * free-text EntityType plus an EntityId, with no foreign keys. Each revision stores a JSON
 * snapshot and a fixed-length hash, and unique numbering is enforced per entity. Down drops the
 * whole table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <summary>Adds the ContentRevisions table, the version history every content type shares.</summary>
    public partial class UnifiedContentRevisions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SnapshotJson has no length limit. ContentHash is nchar(64), so a shorter value is
            // padded with spaces to 64 characters. Reason is required, while Label is optional.
            migrationBuilder.CreateTable(
                name: "ContentRevisions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RevisionNumber = table.Column<int>(type: "int", nullable: false),
                    Reason = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Label = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    SnapshotJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ContentHash = table.Column<string>(type: "nchar(64)", fixedLength: true, maxLength: 64, nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key. EntityId and CreatedById are not checked against any
                    // other table.
                    table.PrimaryKey("PK_ContentRevisions", x => x.Id);
                });

            // Supports queries by creation time across all entity types.
            migrationBuilder.CreateIndex(
                name: "IX_ContentRevisions_CreatedOnUtc",
                table: "ContentRevisions",
                column: "CreatedOnUtc");

            // A second insert of the same revision number for the same entity fails. The column
            // order also lets one entity's revisions be read in number order.
            migrationBuilder.CreateIndex(
                name: "IX_ContentRevisions_EntityType_EntityId_RevisionNumber",
                table: "ContentRevisions",
                columns: new[] { "EntityType", "EntityId", "RevisionNumber" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes all revision rows and both indexes.
            migrationBuilder.DropTable(
                name: "ContentRevisions");
        }
    }
}
