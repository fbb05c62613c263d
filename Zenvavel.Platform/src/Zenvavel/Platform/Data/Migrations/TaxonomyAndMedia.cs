/*
 * Builds the SQL Server schema for a media library and a taxonomy system, and removes it again. Up
 * creates each table before any table whose foreign keys point at it, then adds the indexes,
 * several of them unique or filtered. Down drops the tables in the reverse dependency order. Media
 * rows (folders and files) and taxonomy rows (taxonomies, terms, term links and translations)
 * share no foreign key. Deleting a parent row follows the rules set per key: blocked, cascaded, or
 * set to null.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class TaxonomyAndMedia : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Folders form a tree through ParentId, where a null ParentId means the row has no
            // parent folder. This table carries audit columns but, unlike MediaFiles and Terms, no
            // IsDeleted or DeletedOnUtc columns.
            migrationBuilder.CreateTable(
                name: "MediaFolders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    StoragePath = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key is set by whoever inserts the row. No default value is declared
                    // here.
                    table.PrimaryKey("PK_MediaFolders", x => x.Id);
                    // Restrict makes the database refuse to delete a folder that still has child
                    // folders. Children must be moved or deleted first, deepest level first.
                    table.ForeignKey(
                        name: "FK_MediaFolders_MediaFolders_ParentId",
                        column: x => x.ParentId,
                        principalTable: "MediaFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Taxonomies has no foreign keys, so it can be created at any point before Terms.
            migrationBuilder.CreateTable(
                name: "Taxonomies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SystemName = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    IsHierarchical = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The only other rule on this table is the unique SystemName index created
                    // further down.
                    table.PrimaryKey("PK_Taxonomies", x => x.Id);
                });

            // Created after MediaFolders because FolderId references it. SizeBytes is bigint, so
            // file sizes beyond the 2 GB int range fit. ContentHash is fixed-length nchar(64), so
            // any shorter value is stored padded to 64 characters. Width and Height are nullable
            // and may stay empty.
            migrationBuilder.CreateTable(
                name: "MediaFiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FolderId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    FileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    SizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    Width = table.Column<int>(type: "int", nullable: true),
                    Height = table.Column<int>(type: "int", nullable: true),
                    StorageName = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: false),
                    ContentHash = table.Column<string>(type: "nchar(64)", fixedLength: true, maxLength: 64, nullable: true),
                    StorageModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    AltText = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    Title = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Caption = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    // Soft deletion only sets IsDeleted and DeletedOnUtc on the row. The database
                    // removes the row only on a real DELETE.
                    table.PrimaryKey("PK_MediaFiles", x => x.Id);
                    // SetNull keeps a folder's files when the folder is deleted and clears their
                    // FolderId. For example, deleting folder F that holds files a and b leaves
                    // both rows in place with FolderId null.
                    table.ForeignKey(
                        name: "FK_MediaFiles_MediaFolders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "MediaFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Created after Taxonomies because of TaxonomyId, and before the two Term* tables that
            // reference it. DisplayOrder, IsDefault and IsDeleted are non-nullable with no default
            // declared here, so every insert must supply them.
            migrationBuilder.CreateTable(
                name: "Terms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TaxonomyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DisplayOrder = table.Column<int>(type: "int", nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    // Terms keep their names in TermTranslations rather than in this row.
                    table.PrimaryKey("PK_Terms", x => x.Id);
                    // Cascade means deleting a taxonomy also issues deletes for all its terms.
                    // Those deletes are still subject to the Restrict key from TermRelations, so
                    // the whole delete fails if any of its terms is still linked to an entity.
                    table.ForeignKey(
                        name: "FK_Terms_Taxonomies_TaxonomyId",
                        column: x => x.TaxonomyId,
                        principalTable: "Taxonomies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a term that still has child terms. It does not
                    // force a child to belong to the same taxonomy as its parent.
                    table.ForeignKey(
                        name: "FK_Terms_Terms_ParentId",
                        column: x => x.ParentId,
                        principalTable: "Terms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Links a term to any entity by a type name plus an id. EntityId has no foreign key,
            // so the database does not check that the referenced entity exists, and the link row
            // remains if that entity is deleted.
            migrationBuilder.CreateTable(
                name: "TermRelations",
                columns: table => new
                {
                    TermId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a term be linked to a given entity only once. TermId
                    // is its leading column, so lookups by term use this key and need no separate
                    // index.
                    table.PrimaryKey("PK_TermRelations", x => new { x.TermId, x.EntityType, x.EntityId });
                    // Restrict refuses deleting a term that still has relation rows, including one
                    // reached by the taxonomy cascade. The links must be removed first.
                    table.ForeignKey(
                        name: "FK_TermRelations_Terms_TermId",
                        column: x => x.TermId,
                        principalTable: "Terms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds the per-language name, slug and SEO data of a term. Every Seo_ column lives in
            // this same row, so there is no separate SEO table. The five Seo_No* flags and
            // Seo_ExcludeFromSitemap are non-nullable bits with no default declared here, so each
            // insert must provide them. Slug is not unique at database level.
            migrationBuilder.CreateTable(
                name: "TermTranslations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TermId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LanguageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Slug = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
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
                    // Culture is a plain column. The one-per-language rule comes from the unique
                    // index on TermId and LanguageId below.
                    table.PrimaryKey("PK_TermTranslations", x => x.Id);
                    // Cascade removes a term's translations together with the term.
                    table.ForeignKey(
                        name: "FK_TermTranslations_Terms_TermId",
                        column: x => x.TermId,
                        principalTable: "Terms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Speeds up listing the children of a folder and the Restrict check when a folder is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFolders_ParentId",
                table: "MediaFolders",
                column: "ParentId");

            // The filter matters because a plain SQL Server unique index would allow only one
            // NULL. With it, any number of folders can have no StoragePath, while two folders with
            // the same non-null path are rejected.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFolders_StoragePath",
                table: "MediaFolders",
                column: "StoragePath",
                unique: true,
                filter: "[StoragePath] IS NOT NULL");

            // Two taxonomies cannot share a SystemName, so inserting a second one with an existing
            // name fails.
            migrationBuilder.CreateIndex(
                name: "IX_Taxonomies_SystemName",
                table: "Taxonomies",
                column: "SystemName",
                unique: true);

            // Not unique, so several files may have the same hash and size. The index only speeds
            // up lookups that match on both columns, with ContentHash first.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFiles_ContentHash_SizeBytes",
                table: "MediaFiles",
                columns: new[] { "ContentHash", "SizeBytes" });

            // Supports filtering or grouping files by ContentType.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFiles_ContentType",
                table: "MediaFiles",
                column: "ContentType");

            // Supports ordering or range queries on the creation time.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFiles_CreatedOnUtc",
                table: "MediaFiles",
                column: "CreatedOnUtc");

            // Also serves the SetNull action, which must find every file of a deleted folder.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFiles_FolderId",
                table: "MediaFiles",
                column: "FolderId");

            // The index has no filter, so a soft-deleted file still holds its StorageName. A new
            // file cannot reuse that name until the old row is actually deleted.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFiles_StorageName",
                table: "MediaFiles",
                column: "StorageName",
                unique: true);

            // Used to find child terms and by the Restrict check on ParentId.
            migrationBuilder.CreateIndex(
                name: "IX_Terms_ParentId",
                table: "Terms",
                column: "ParentId");

            // Not unique, so two terms in one taxonomy may share a DisplayOrder. TaxonomyId is the
            // leading column, so this index also serves plain TaxonomyId lookups and the cascade
            // from Taxonomies.
            migrationBuilder.CreateIndex(
                name: "IX_Terms_TaxonomyId_DisplayOrder",
                table: "Terms",
                columns: new[] { "TaxonomyId", "DisplayOrder" });

            // Allows at most one live default term per taxonomy. Only rows with IsDefault = 1 and
            // IsDeleted = 0 are indexed. For example, if term A is the live default, marking term
            // B as default fails unless A is cleared in the same statement or is soft-deleted. Any
            // number of non-default or deleted terms are ignored.
            migrationBuilder.CreateIndex(
                name: "IX_Terms_TaxonomyId",
                table: "Terms",
                column: "TaxonomyId",
                unique: true,
                filter: "[IsDefault] = 1 AND [IsDeleted] = 0");

            // Answers "which terms does this entity have" queries, which the TermId-first primary
            // key cannot serve.
            migrationBuilder.CreateIndex(
                name: "IX_TermRelations_EntityType_EntityId",
                table: "TermRelations",
                columns: new[] { "EntityType", "EntityId" });

            // Supports queries for all translations in one language.
            migrationBuilder.CreateIndex(
                name: "IX_TermTranslations_LanguageId",
                table: "TermTranslations",
                column: "LanguageId");

            // Enforces one translation per term and language. A second row for the same pair
            // fails, so code must update the existing row instead.
            migrationBuilder.CreateIndex(
                name: "IX_TermTranslations_TermId_LanguageId",
                table: "TermTranslations",
                columns: new[] { "TermId", "LanguageId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // MediaFiles goes before MediaFolders because SQL Server will not drop a table that a
            // foreign key still references. Dropping a table also drops its indexes, so none are
            // dropped separately.
            migrationBuilder.DropTable(
                name: "MediaFiles");

            // TermRelations and TermTranslations both reference Terms, so they must be gone before
            // Terms is dropped.
            migrationBuilder.DropTable(
                name: "TermRelations");

            // Dropping this table removes its cascade key to Terms along with it.
            migrationBuilder.DropTable(
                name: "TermTranslations");

            // By this point MediaFiles no longer exists, so only the self-reference remains, and
            // it goes with the table.
            migrationBuilder.DropTable(
                name: "MediaFolders");

            // Terms can be dropped only after both tables that reference it. It in turn must go
            // before Taxonomies.
            migrationBuilder.DropTable(
                name: "Terms");

            // Dropped last because Terms referenced it until the previous step.
            migrationBuilder.DropTable(
                name: "Taxonomies");
        }
    }
}
