/*
 * Entity Framework Core migration that adds the SMS campaign table to the SQL Server schema behind
 * PlatformDbContext. Up creates the table with its primary key and then two indexes on creation
 * time, and Down reverses it by dropping the table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260821000000_SmsCampaigns")]
    public partial class SmsCampaigns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Mode, Status and Priority are plain int columns, and the timestamps are
            // datetimeoffset. Every text column carries a length cap that matches its nvarchar
            // size, so SQL Server refuses longer values rather than storing them. ProviderConfigId
            // and StartedByUserId are nullable Guids with no foreign key declared here.
            migrationBuilder.CreateTable(
                name: "SmsCampaigns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Mode = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    TemplateCode = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    ParametersJson = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    Text = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    ProviderConfigId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Priority = table.Column<int>(type: "int", nullable: false),
                    ScheduledForUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    StartedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    CompletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    TotalRecipients = table.Column<int>(type: "int", nullable: false),
                    RejectedCount = table.Column<int>(type: "int", nullable: false),
                    RejectedSummary = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    AudienceSummary = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ErrorMessage = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    StartedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the clustered-by-default Guid primary key and has no database default,
                    // so each insert must supply its own value.
                    table.PrimaryKey("PK_SmsCampaigns", x => x.Id);
                });

            // Serves lookups and sorting by creation time regardless of status.
            migrationBuilder.CreateIndex(
                name: "IX_SmsCampaigns_CreatedOnUtc",
                table: "SmsCampaigns",
                column: "CreatedOnUtc");

            // Status comes first, so queries filtering on Status and ordering by CreatedOnUtc can
            // seek on it. A query filtering only on CreatedOnUtc cannot, which is why the
            // single-column index above also exists.
            migrationBuilder.CreateIndex(
                name: "IX_SmsCampaigns_Status_CreatedOnUtc",
                table: "SmsCampaigns",
                columns: new[] { "Status", "CreatedOnUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its key and both indexes and discards every stored
            // campaign row.
            migrationBuilder.DropTable(
                name: "SmsCampaigns");
        }
    }
}
