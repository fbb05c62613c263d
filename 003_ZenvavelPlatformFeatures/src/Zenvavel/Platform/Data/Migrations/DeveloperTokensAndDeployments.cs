using Microsoft.EntityFrameworkCore.Migrations;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class DeveloperTokensAndDeployments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards its rows, so rolling back loses every deployment record
            // and developer token.
            migrationBuilder.DropTable(
                name: "DeveloperDeployments");

            // Tokens are dropped after deployments; keep this order if deployments reference
            // tokens.
            migrationBuilder.DropTable(
                name: "DeveloperTokens");
        }
    }
}
