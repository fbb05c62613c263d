/*
 * Adds the database schema for mobile device access as an Entity Framework Core migration: a table
 * of devices keyed by a public key thumbprint, a table of pairing codes stored only as a hash with
 * a display hint, and a nullable device link on ApiRefreshTokens. Up creates both tables first,
 * then their indexes, then the new column and its index, and Down undoes them. No foreign keys are
 * declared, so every Guid link between users, devices, codes and tokens is an unchecked value.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class MobileAccessFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // UserId and AuthorizedByUserId have no foreign key, so the database accepts any Guid
            // there. The revocation and last-seen columns are nullable, so a device row can be
            // inserted with only the required identity, key and creation fields.
            migrationBuilder.CreateTable(
                name: "MobileDevices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AuthorizedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PublicKey = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                    PublicKeyThumbprint = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Platform = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    DeviceModel = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    AppVersion = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    LastSeenOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastSeenIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    RevokedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RevokedReason = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Id has no database default, so each insert must supply its own Guid.
                    table.PrimaryKey("PK_MobileDevices", x => x.Id);
                });

            // Only CodeHash, sized at 64 characters, and DisplayHint hold anything derived from
            // the code, so a lookup must hash the submitted code before searching.
            // ConsumedByDeviceId is a plain nullable Guid, not a checked reference to
            // MobileDevices.
            migrationBuilder.CreateTable(
                name: "MobilePairingCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    CodeHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    DisplayHint = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IssuedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ConsumedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ConsumedByDeviceId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ConsumedIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    RevokedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MobilePairingCodes", x => x.Id);
                });

            // A non-unique index, so many devices may share a creation time; it serves filtering
            // or ordering by CreatedOnUtc.
            migrationBuilder.CreateIndex(
                name: "IX_MobileDevices_CreatedOnUtc",
                table: "MobileDevices",
                column: "CreatedOnUtc");

            // Unique across all rows, revoked ones included, since RevokedOnUtc is not part of
            // this index: inserting a second device with an existing thumbprint fails.
            migrationBuilder.CreateIndex(
                name: "IX_MobileDevices_PublicKeyThumbprint",
                table: "MobileDevices",
                column: "PublicKeyThumbprint",
                unique: true);

            // Column order matters: this index serves lookups by UserId alone or by UserId with
            // RevokedOnUtc, but not by RevokedOnUtc alone.
            migrationBuilder.CreateIndex(
                name: "IX_MobileDevices_UserId_RevokedOnUtc",
                table: "MobileDevices",
                columns: new[] { "UserId", "RevokedOnUtc" });

            // Unique over every code row, including expired, consumed or revoked ones, so a hash
            // can appear only once in the table.
            migrationBuilder.CreateIndex(
                name: "IX_MobilePairingCodes_CodeHash",
                table: "MobilePairingCodes",
                column: "CodeHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MobilePairingCodes_CreatedOnUtc",
                table: "MobilePairingCodes",
                column: "CreatedOnUtc");

            // Serves queries that filter or sort codes by expiry time.
            migrationBuilder.CreateIndex(
                name: "IX_MobilePairingCodes_ExpiresOnUtc",
                table: "MobilePairingCodes",
                column: "ExpiresOnUtc");

            // Nullable, so existing ApiRefreshTokens rows stay valid with no device and need no
            // backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "DeviceId",
                table: "ApiRefreshTokens",
                type: "uniqueidentifier",
                nullable: true);

            // Non-unique, so several refresh tokens can point at the same device.
            migrationBuilder.CreateIndex(
                name: "IX_ApiRefreshTokens_DeviceId",
                table: "ApiRefreshTokens",
                column: "DeviceId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops the indexes created on it, so only the ApiRefreshTokens
            // index needs an explicit drop.
            migrationBuilder.DropTable(name: "MobileDevices");
            migrationBuilder.DropTable(name: "MobilePairingCodes");
            // The index goes before the column because SQL Server will not drop a column that an
            // index still depends on.
            migrationBuilder.DropIndex(name: "IX_ApiRefreshTokens_DeviceId", table: "ApiRefreshTokens");
            migrationBuilder.DropColumn(name: "DeviceId", table: "ApiRefreshTokens");
        }
    }
}
