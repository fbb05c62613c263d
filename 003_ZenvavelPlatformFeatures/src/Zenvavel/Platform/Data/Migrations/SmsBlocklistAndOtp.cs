#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class SmsBlocklistAndOtp : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses the migration by dropping both tables, which deletes every stored
            // challenge and blocked number.
            migrationBuilder.DropTable(
                name: "OtpChallenges");

            // Tables are independent here, so drop order between them is not constrained by
            // foreign keys.
            migrationBuilder.DropTable(
                name: "SmsBlockedNumbers");
        }
    }
}
