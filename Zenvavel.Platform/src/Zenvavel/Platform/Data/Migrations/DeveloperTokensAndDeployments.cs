/*
 * An Entity Framework Core migration that adds two SQL Server tables: one holding developer access
 * tokens, and one logging deployment events tied optionally to a token. Up creates both tables
 * with Guid primary keys, then adds time-based and lookup indexes. Down reverses it by dropping
 * both tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class DeveloperTokensAndDeployments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each deployment row stores the token's Id and name rather than a foreign key, and
            // both are nullable, so a row can be written with no token at all. Kind and Outcome
            // are required strings of at most 16 characters; the other text columns may be null.
            migrationBuilder.CreateTable(
                name: "DeveloperDeployments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TokenId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TokenName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Kind = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    PackageId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Version = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    PreviousVersion = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    SignerFingerprint = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Outcome = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Message = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Ip = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    OccurredOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the Guid Id alone; the table declares no other
                    // constraints.
                    table.PrimaryKey("PK_DeveloperDeployments", x => x.Id);
                });

            // Only the token's hash and a short display hint are stored, both required and capped
            // at 64 characters. Expiry, revocation and last-use times are nullable, so a token
            // with none of them set has never expired, been revoked or been used.
            migrationBuilder.CreateTable(
                name: "DeveloperTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    TokenHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    DisplayHint = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    ExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RevokedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastUsedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastUsedIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    UseCount = table.Column<int>(type: "int", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // CreatedOnUtc and UseCount are non-nullable, so every insert must supply
                    // them.
                    table.PrimaryKey("PK_DeveloperTokens", x => x.Id);
                });

            // Supports queries that filter or sort deployments by time across all packages.
            migrationBuilder.CreateIndex(
                name: "IX_DeveloperDeployments_OccurredOnUtc",
                table: "DeveloperDeployments",
                column: "OccurredOnUtc");

            // PackageId is the leading column, so this index helps lookups of one package's
            // deployments ordered or ranged by time, but not time-only queries, which use the
            // previous index.
            migrationBuilder.CreateIndex(
                name: "IX_DeveloperDeployments_PackageId_OccurredOnUtc",
                table: "DeveloperDeployments",
                columns: new[] { "PackageId", "OccurredOnUtc" });

            // Supports listing tokens in creation order.
            migrationBuilder.CreateIndex(
                name: "IX_DeveloperTokens_CreatedOnUtc",
                table: "DeveloperTokens",
                column: "CreatedOnUtc");

            // The unique constraint makes any insert that repeats an existing TokenHash fail, so
            // each hash identifies at most one token row.
            migrationBuilder.CreateIndex(
                name: "IX_DeveloperTokens_TokenHash",
                table: "DeveloperTokens",
                column: "TokenHash",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes the indexes Up created on it, so Down needs no
            // DropIndex calls.
            migrationBuilder.DropTable(
                name: "DeveloperDeployments");

            // Drops the token table and all its rows.
            migrationBuilder.DropTable(
                name: "DeveloperTokens");
        }
    }
}
