/*
 * Creates the SQL Server schema for posts: a Posts table, a PostTranslations table that holds
 * per-language text and SEO fields for a post, and a PostMetadata table of JSON values keyed by
 * owner and key, attached either to a post or to one of its translations. Up builds the tables in
 * dependency order: Posts first, then translations that reference it, then metadata that
 * references both. It adds the indexes only after all three tables exist. Down removes the tables
 * in the reverse order. The DbContext attribute binds the migration to PlatformDbContext, and EF
 * Core applies migrations in order of the id in the Migration attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260726000000_Phase6aPostsFoundation")]
    public partial class Phase6aPostsFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Status, Visibility, HeaderMode and FooterMode are stored as text, and the check
            // constraints below compare them to exact literals, so renaming those values means
            // changing the constraints too. IsDeleted and DeletedOnUtc mark a row as deleted
            // without removing it, so the cascades defined later fire only when a row is
            // physically deleted. RowVersion is a SQL Server rowversion that the server changes on
            // every update, and rowVersion: true lets EF Core use it as a concurrency token.
            migrationBuilder.CreateTable(
                name: "Posts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Format = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    PostType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Visibility = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    AuthorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FeaturedMediaId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TemplateKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    IsSticky = table.Column<bool>(type: "bit", nullable: false),
                    PublishedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ScheduledForUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    AllowComments = table.Column<bool>(type: "bit", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    HeaderMode = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    HeaderPartId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    FooterMode = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    FooterPartId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Posts", x => x.Id);
                    // A post whose Visibility is 'PasswordProtected' must carry a PasswordHash.
                    // Any other visibility passes whether or not a hash is present, so a hash can
                    // remain on a post that is no longer protected.
                    table.CheckConstraint("CK_Posts_PasswordHash", "[Visibility] <> 'PasswordProtected' OR [PasswordHash] IS NOT NULL");
                    // A post with Status 'Scheduled' must have a ScheduledForUtc, so inserting one
                    // with a null time fails. Any other Status with a null time is accepted.
                    table.CheckConstraint("CK_Posts_ScheduledForUtc", "[Status] <> 'Scheduled' OR [ScheduledForUtc] IS NOT NULL");
                });

            // The SEO columns sit directly on the translation row with a Seo_ prefix. The text
            // fields are optional, but the robots and sitemap flags are non-nullable bits, so
            // every insert must supply them.
            migrationBuilder.CreateTable(
                name: "PostTranslations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PostId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LanguageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Title = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    Slug = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    Body = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Excerpt = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    Seo_FocusKeyphrase = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Seo_MetaTitle = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    Seo_MetaDescription = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Seo_CanonicalUrl = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Seo_BreadcrumbTitle = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    Seo_SchemaType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Seo_OgTitle = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    Seo_OgDescription = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Seo_OgImageUrl = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Seo_OgImageAlt = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    Seo_TwitterCardType = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Seo_TwitterTitle = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    Seo_TwitterDescription = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Seo_TwitterImageUrl = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Seo_NoIndex = table.Column<bool>(type: "bit", nullable: false),
                    Seo_NoFollow = table.Column<bool>(type: "bit", nullable: false),
                    Seo_NoArchive = table.Column<bool>(type: "bit", nullable: false),
                    Seo_NoImageIndex = table.Column<bool>(type: "bit", nullable: false),
                    Seo_NoSnippet = table.Column<bool>(type: "bit", nullable: false),
                    Seo_MaxSnippet = table.Column<int>(type: "int", nullable: true),
                    Seo_MaxVideoPreview = table.Column<int>(type: "int", nullable: true),
                    Seo_MaxImagePreview = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: true),
                    Seo_ExcludeFromSitemap = table.Column<bool>(type: "bit", nullable: false),
                    Seo_SitemapPriority = table.Column<int>(type: "int", nullable: true),
                    Seo_SitemapChangeFrequency = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostTranslations", x => x.Id);
                    // Physically deleting a Posts row deletes its translations along with it.
                    table.ForeignKey(
                        name: "FK_PostTranslations_Posts_PostId",
                        column: x => x.PostId,
                        principalTable: "Posts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A row with a null PostTranslationId belongs to the post as a whole, and a row with a
            // value belongs to that translation. ValueJson is required and has no length cap.
            migrationBuilder.CreateTable(
                name: "PostMetadata",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PostId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PostTranslationId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Owner = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Key = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ValueJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsProtected = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostMetadata", x => x.Id);
                    // No delete action is set, so the key uses NO ACTION: deleting a translation
                    // fails while metadata rows still point to it, and those rows must be removed
                    // first. A cascade here as well would give SQL Server two cascade paths from
                    // Posts to PostMetadata, and SQL Server refuses to create such a key.
                    table.ForeignKey(
                        name: "FK_PostMetadata_PostTranslations_PostTranslationId",
                        column: x => x.PostTranslationId,
                        principalTable: "PostTranslations",
                        principalColumn: "Id");
                    // Deleting a post removes every metadata row carrying its PostId, both
                    // post-level and translation-level.
                    table.ForeignKey(
                        name: "FK_PostMetadata_Posts_PostId",
                        column: x => x.PostId,
                        principalTable: "Posts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AuthorId leads, so this index serves lookups of one author's posts, optionally
            // narrowed by Status, with ModifiedOnUtc available for ordering. It does not help a
            // filter on Status alone.
            migrationBuilder.CreateIndex(
                name: "IX_Posts_AuthorId_Status_ModifiedOnUtc",
                table: "Posts",
                columns: new[] { "AuthorId", "Status", "ModifiedOnUtc" });

            // Lets lookups find the posts that use a given FeaturedMediaId. Rows with a null value
            // are also stored in the index.
            migrationBuilder.CreateIndex(
                name: "IX_Posts_FeaturedMediaId",
                table: "Posts",
                column: "FeaturedMediaId");

            // Serves listings of one PostType, split by the sticky flag and ordered by publish
            // time within each group.
            migrationBuilder.CreateIndex(
                name: "IX_Posts_PostType_IsSticky_PublishedOnUtc",
                table: "Posts",
                columns: new[] { "PostType", "IsSticky", "PublishedOnUtc" });

            // Serves listings of one PostType in a given Status, ordered by PublishedOnUtc.
            migrationBuilder.CreateIndex(
                name: "IX_Posts_PostType_Status_PublishedOnUtc",
                table: "Posts",
                columns: new[] { "PostType", "Status", "PublishedOnUtc" });

            // Only non-deleted rows with Status 'Scheduled' enter this index, and the check
            // constraint guarantees each of them has a ScheduledForUtc. SQL Server uses a filtered
            // index only when the query's predicate matches the filter, so scheduled-post lookups
            // must include both conditions.
            migrationBuilder.CreateIndex(
                name: "IX_Posts_ScheduledForUtc",
                table: "Posts",
                column: "ScheduledForUtc",
                filter: "[Status] = 'Scheduled' AND [IsDeleted] = 0");

            // This index is not unique, so the database allows two translations with the same
            // culture and slug.
            migrationBuilder.CreateIndex(
                name: "IX_PostTranslations_Culture_Slug",
                table: "PostTranslations",
                columns: new[] { "Culture", "Slug" });

            // Lets lookups and joins by language avoid scanning all translations.
            migrationBuilder.CreateIndex(
                name: "IX_PostTranslations_LanguageId",
                table: "PostTranslations",
                column: "LanguageId");

            // A post can have at most one translation per language, so a second insert with the
            // same PostId and LanguageId fails. Because PostId leads, this index also serves the
            // cascade from Posts and joins by post.
            migrationBuilder.CreateIndex(
                name: "IX_PostTranslations_PostId_LanguageId",
                table: "PostTranslations",
                columns: new[] { "PostId", "LanguageId" },
                unique: true);

            // Supports the NO ACTION check when a translation is deleted, and joins from a
            // translation to its metadata.
            migrationBuilder.CreateIndex(
                name: "IX_PostMetadata_PostTranslationId",
                table: "PostMetadata",
                column: "PostTranslationId");

            // Among post-level rows (PostTranslationId null), each PostId, Owner and Key
            // combination may appear once.
            migrationBuilder.CreateIndex(
                name: "IX_PostMetadata_PostId_Owner_Key",
                table: "PostMetadata",
                columns: new[] { "PostId", "Owner", "Key" },
                unique: true,
                filter: "[PostTranslationId] IS NULL");

            // Among translation-level rows, each combination is unique per translation. Example:
            // for post P, owner "seo" and key "x", one post-level row plus one row each for
            // translations T1 and T2 is allowed, but a second post-level row or a second T1 row
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_PostMetadata_PostId_PostTranslationId_Owner_Key",
                table: "PostMetadata",
                columns: new[] { "PostId", "PostTranslationId", "Owner", "Key" },
                unique: true,
                filter: "[PostTranslationId] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // PostMetadata goes first because it references both other tables. Its indexes and
            // foreign keys are dropped with it.
            migrationBuilder.DropTable(
                name: "PostMetadata");

            // Dropping Posts before this table would fail on FK_PostTranslations_Posts_PostId.
            migrationBuilder.DropTable(
                name: "PostTranslations");

            // Nothing references Posts by this point, and all post data is gone once it is
            // dropped.
            migrationBuilder.DropTable(
                name: "Posts");
        }
    }
}
