using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260822000000_FormUploads")]
    public partial class FormUploads : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // FormDefinitionId has no foreign key to Forms, so deleting a form leaves its uploads
            // in place, unlike FormSubmissions, which cascade.
            migrationBuilder.CreateTable(
                name: "FormUploads",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FormDefinitionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FieldName = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Length = table.Column<long>(type: "bigint", nullable: false),
                    StorageName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    IpHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ClaimedBySubmissionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormUploads", x => x.Id);
                });

            // Indexes only unclaimed uploads, ordered by CreatedOnUtc. A query must repeat the
            // ClaimedBySubmissionId IS NULL predicate for SQL Server to use it, and a row leaves
            // the index once it is claimed.
            migrationBuilder.CreateIndex(
                name: "IX_FormUploads_CreatedOnUtc",
                table: "FormUploads",
                column: "CreatedOnUtc",
                filter: "[ClaimedBySubmissionId] IS NULL");

            // Covers per-form lookups split by claimed state, including the NULL (unclaimed) rows.
            migrationBuilder.CreateIndex(
                name: "IX_FormUploads_FormDefinitionId_ClaimedBySubmissionId",
                table: "FormUploads",
                columns: new[] { "FormDefinitionId", "ClaimedBySubmissionId" });

            // StorageName is unique, so no two upload rows can point at the same stored name.
            migrationBuilder.CreateIndex(
                name: "IX_FormUploads_StorageName",
                table: "FormUploads",
                column: "StorageName",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FormUploads");
        }
    }
}
