using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class Phase6aPostsFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first: PostMetadata and PostTranslations presumably reference Posts
            // by foreign key, so dropping Posts earlier would fail.
            migrationBuilder.DropTable(
                name: "PostMetadata");

            migrationBuilder.DropTable(
                name: "PostTranslations");

            migrationBuilder.DropTable(
                name: "Posts");
        }
    }
}
