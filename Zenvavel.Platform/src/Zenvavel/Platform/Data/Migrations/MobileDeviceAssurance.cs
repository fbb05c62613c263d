/*
 * Adds a non-nullable MultiFactor bit column to the MobilePairingCodes and MobileDevices tables on
 * upgrade, and drops both columns on downgrade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260819222755_MobileDeviceAssurance")]
    public partial class MobileDeviceAssurance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing rows, which lets a NOT NULL column be added to a
            // table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "MultiFactor",
                table: "MobilePairingCodes",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "MultiFactor",
                table: "MobileDevices",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any stored MultiFactor values, and running Up again
            // brings them back only as false.
            migrationBuilder.DropColumn(
                name: "MultiFactor",
                table: "MobilePairingCodes");

            migrationBuilder.DropColumn(
                name: "MultiFactor",
                table: "MobileDevices");
        }
    }
}
