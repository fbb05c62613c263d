using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class SmsInfrastructure : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these tables deletes every stored message, provider and template mapping;
            // the null schema argument targets the connection's default schema.
            migrationBuilder.DropTable("SmsMessages", (string)null);
            migrationBuilder.DropTable("SmsProviders", (string)null);
            migrationBuilder.DropTable("SmsTemplateMappings", (string)null);
        }
    }
}
