/*
 * Adds two SQL Server tables: OtpChallenges, which holds one-time code challenges as a hash and
 * salt with expiry, consumption time and attempt count, and SmsBlockedNumbers, which holds one row
 * per blocked recipient with audit columns. Up creates both tables and then their indexes. Down
 * drops both tables again.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class SmsBlocklistAndOtp : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Recipient here allows 256 characters, while the block list allows only 24.
            // ConsumedOnUtc, MessageId and IpAddress are nullable, so a challenge can be inserted
            // before any of them is known. MessageId has no foreign key.
            migrationBuilder.CreateTable(
                name: "OtpChallenges",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Recipient = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Purpose = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    CodeHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Salt = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ConsumedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    MessageId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IpAddress = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OtpChallenges", x => x.Id);
                });

            // Reason is stored as a plain int, and Source as free text of up to 32 characters. The
            // created and modified audit pairs are separate columns with no foreign keys. The
            // Modified columns are nullable, so a new row can leave them empty.
            migrationBuilder.CreateTable(
                name: "SmsBlockedNumbers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Recipient = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    Reason = table.Column<int>(type: "int", nullable: false),
                    Note = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Source = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SmsBlockedNumbers", x => x.Id);
                });

            // The index is non-unique, so one recipient and purpose can have many challenges.
            // Because the key order is Recipient, Purpose, then CreatedOnUtc, a query that filters
            // on the first two can also range or sort on creation time.
            migrationBuilder.CreateIndex(
                name: "IX_OtpChallenges_Recipient_Purpose_CreatedOnUtc",
                table: "OtpChallenges",
                columns: new[] { "Recipient", "Purpose", "CreatedOnUtc" });

            // The unique index lets each Recipient value appear only once. A second insert of the
            // same value fails with a constraint error instead of adding a duplicate row.
            migrationBuilder.CreateIndex(
                name: "IX_SmsBlockedNumbers_Recipient",
                table: "SmsBlockedNumbers",
                column: "Recipient",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its indexes, so Down needs no DropIndex calls. Neither
            // table references the other, so the drop order does not matter.
            migrationBuilder.DropTable(
                name: "OtpChallenges");

            migrationBuilder.DropTable(
                name: "SmsBlockedNumbers");
        }
    }
}
