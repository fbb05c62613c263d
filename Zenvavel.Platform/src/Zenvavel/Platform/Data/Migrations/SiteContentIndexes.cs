/*
 * Creates four SiteId-led composite indexes on Pages, PageTranslations, Posts and
 * PostTranslations, and Down drops the same four by name. Each index carries SQL Server included
 * columns, so listing queries that filter on the key columns can read those extra values from the
 * index instead of looking up the row.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <summary>Adds the site-led listing indexes of pages and posts, which need the SiteId column SiteScopedContent adds.</summary>
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260914000000_SiteContentIndexes")]
    public partial class SiteContentIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Lets a site's page listing seek by SiteId, then the deleted flag, then status, with
            // PublishedOnUtc included for sorting or display.
            migrationBuilder.CreateIndex(
                name: "IX_Pages_SiteId_IsDeleted_Status",
                table: "Pages",
                columns: new[] { "SiteId", "IsDeleted", "Status" })
                .Annotation("SqlServer:Include", new[] { "PublishedOnUtc" });

            // Lets a translation be found by site and culture, with Slug and Title included for
            // slug lookups and listings.
            migrationBuilder.CreateIndex(
                name: "IX_PageTranslations_SiteId_Culture_PageId",
                table: "PageTranslations",
                columns: new[] { "SiteId", "Culture", "PageId" })
                .Annotation("SqlServer:Include", new[] { "Slug", "Title" });

            // The descending flags match the columns by position, so IsSticky and PublishedOnUtc
            // sort descending. Within one site, deleted flag and status, sticky posts (bit 1) come
            // before non-sticky ones, and newer posts come before older ones.
            migrationBuilder.CreateIndex(
                name: "IX_Posts_SiteId_IsDeleted_Status_IsSticky_PublishedOnUtc",
                table: "Posts",
                columns: new[] { "SiteId", "IsDeleted", "Status", "IsSticky", "PublishedOnUtc" },
                descending: new[] { false, false, false, true, true })
                .Annotation("SqlServer:Include", new[] { "PostType", "Visibility", "AuthorId", "FeaturedMediaId" });

            // Mirrors the page translation index for posts.
            migrationBuilder.CreateIndex(
                name: "IX_PostTranslations_SiteId_Culture_PostId",
                table: "PostTranslations",
                columns: new[] { "SiteId", "Culture", "PostId" })
                .Annotation("SqlServer:Include", new[] { "Slug", "Title" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropIndex must use the exact name and table given in Up, or the drop fails.
            migrationBuilder.DropIndex(
                name: "IX_Pages_SiteId_IsDeleted_Status",
                table: "Pages");

            // The indexes are independent, so the drop order does not matter.
            migrationBuilder.DropIndex(
                name: "IX_PageTranslations_SiteId_Culture_PageId",
                table: "PageTranslations");

            // Dropping this index removes the descending ordering along with it.
            migrationBuilder.DropIndex(
                name: "IX_Posts_SiteId_IsDeleted_Status_IsSticky_PublishedOnUtc",
                table: "Posts");

            // This is the last of the four indexes created in Up.
            migrationBuilder.DropIndex(
                name: "IX_PostTranslations_SiteId_Culture_PostId",
                table: "PostTranslations");
        }
    }
}
