#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class TaxonomyAndMedia : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Keep this order: each table is dropped before the table it presumably references.
            // Files go before folders, relations and translations before terms, and terms before
            // taxonomies.
            migrationBuilder.DropTable(
                name: "MediaFiles");

            migrationBuilder.DropTable(
                name: "TermRelations");

            migrationBuilder.DropTable(
                name: "TermTranslations");

            migrationBuilder.DropTable(
                name: "MediaFolders");

            migrationBuilder.DropTable(
                name: "Terms");

            migrationBuilder.DropTable(
                name: "Taxonomies");
        }
    }
}
