using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class MobileAccessFoundation : Migration
    {
        /// <summary>
        /// Reverses this migration, discarding all stored mobile devices, pairing codes and
        /// refresh-token device links.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "MobileDevices");
            migrationBuilder.DropTable(name: "MobilePairingCodes");
            // The index covers DeviceId, so it is dropped before the column; some providers refuse
            // to drop an indexed column.
            migrationBuilder.DropIndex(name: "IX_ApiRefreshTokens_DeviceId", table: "ApiRefreshTokens");
            migrationBuilder.DropColumn(name: "DeviceId", table: "ApiRefreshTokens");
        }
    }
}
