/*
 * Creates the table of API refresh tokens with its indexes, and drops it again on rollback. Each
 * row stores a token hash rather than the token, grouped by FamilyId and by UserId. Rows carry
 * issue and expiry times plus nullable consumed and revoked times.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <summary>Adds the ApiRefreshTokens table of the bearer-token API.</summary>
    public partial class ApiRefreshTokens : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // TokenHash, SecurityStampFingerprint and MultiFactor are required on every row. The
            // consumed and revoked times, the revoke reason and the client IP and user-agent
            // columns may stay null. Expiry is a required datetime2 column with no time-zone
            // offset.
            migrationBuilder.CreateTable(
                name: "ApiRefreshTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TokenHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    FamilyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IssuedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ExpiresAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ConsumedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RevokedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RevokedReason = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    SecurityStampFingerprint = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    MultiFactor = table.Column<bool>(type: "bit", nullable: false),
                    CreatedIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedUserAgent = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiRefreshTokens", x => x.Id);
                });

            // A non-unique index, so all tokens that share a FamilyId can be found together
            // without a table scan.
            migrationBuilder.CreateIndex(
                name: "IX_ApiRefreshTokens_FamilyId",
                table: "ApiRefreshTokens",
                column: "FamilyId");

            // Unique index: at most one row may hold a given hash, so an insert repeating a hash
            // fails. It also makes a lookup by hash an index seek.
            migrationBuilder.CreateIndex(
                name: "IX_ApiRefreshTokens_TokenHash",
                table: "ApiRefreshTokens",
                column: "TokenHash",
                unique: true);

            // A non-unique index for finding every token issued to one user.
            migrationBuilder.CreateIndex(
                name: "IX_ApiRefreshTokens_UserId",
                table: "ApiRefreshTokens",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its three indexes and its primary key.
            migrationBuilder.DropTable(
                name: "ApiRefreshTokens");
        }
    }
}
