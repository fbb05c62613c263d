#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class RegistrationConfirmation : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "RegistrationConfirmations");

            migrationBuilder.DropIndex(
                name: "IX_Users_RegistrationConfirmedOnUtc",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "RegistrationConfirmedOnUtc",
                table: "Users");
        }
    }
}
