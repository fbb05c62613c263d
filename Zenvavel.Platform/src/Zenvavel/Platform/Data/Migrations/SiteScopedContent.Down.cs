/*
 * Reverses the site scoping of content tables in an Entity Framework Core migration. Down runs in
 * three phases: it drops each listed index, then removes the SiteId column from each scoped table,
 * then rebuilds the unique indexes without SiteId. The order matters because SQL Server, whose
 * bracketed filter syntax is used below, refuses to drop a column that an index still covers. The
 * rebuilt indexes enforce uniqueness across all rows rather than within one site, so data that is
 * only unique per site makes the final phase fail.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Zenvavel.Platform.Data.Migrations;

public partial class SiteScopedContent : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This name comes back in the rebuild phase, on SeriesId and Version only, so each series
        // and version pair must be unique across the whole table.
        migrationBuilder.DropIndex(
            name: "IX_Workflows_Series_Version",
            table: "Workflows");

        // Like the workflow index above, this name is recreated later, covering IdempotencyKey
        // alone.
        migrationBuilder.DropIndex(
            name: "UX_WorkflowEffectOutbox_IdempotencyKey",
            table: "WorkflowEffectOutbox");

        // Indexes named with a SiteId prefix are dropped here so the SiteId column drops further
        // down are not blocked. Each has a replacement without SiteId in the rebuild phase.
        migrationBuilder.DropIndex(
            name: "IX_TermTranslations_SiteId_TermId_LanguageId",
            table: "TermTranslations");

        // This TermId index is not recreated. The rebuilt TermId and LanguageId index starts with
        // TermId, so lookups by TermId can still use an index. The same holds for the PostId,
        // PageId and MenuItemId indexes dropped below.
        migrationBuilder.DropIndex(
            name: "IX_TermTranslations_TermId",
            table: "TermTranslations");

        migrationBuilder.DropIndex(
            name: "IX_Terms_SiteId_TaxonomyId",
            table: "Terms");

        migrationBuilder.DropIndex(
            name: "IX_RedirectRules_SiteId_FromPath",
            table: "RedirectRules");

        migrationBuilder.DropIndex(
            name: "IX_PostTranslations_PostId",
            table: "PostTranslations");

        migrationBuilder.DropIndex(
            name: "IX_PostTranslations_SiteId_PostId_LanguageId",
            table: "PostTranslations");

        // PostMetadata loses three indexes here: one on PostId alone and two site-prefixed ones.
        // The rebuild phase brings back a single filtered pair without SiteId.
        migrationBuilder.DropIndex(
            name: "IX_PostMetadata_PostId",
            table: "PostMetadata");

        migrationBuilder.DropIndex(
            name: "IX_PostMetadata_SiteId_PostId_Owner_Key",
            table: "PostMetadata");

        migrationBuilder.DropIndex(
            name: "IX_PostMetadata_SiteId_PostId_PostTranslationId_Owner_Key",
            table: "PostMetadata");

        migrationBuilder.DropIndex(
            name: "IX_PageTranslations_PageId",
            table: "PageTranslations");

        migrationBuilder.DropIndex(
            name: "IX_PageTranslations_SiteId_PageId_LanguageId",
            table: "PageTranslations");

        migrationBuilder.DropIndex(
            name: "IX_PageMetadata_PageId",
            table: "PageMetadata");

        migrationBuilder.DropIndex(
            name: "IX_PageMetadata_SiteId_PageId_Owner_Key",
            table: "PageMetadata");

        migrationBuilder.DropIndex(
            name: "IX_PageMetadata_SiteId_PageId_PageTranslationId_Owner_Key",
            table: "PageMetadata");

        migrationBuilder.DropIndex(
            name: "IX_PageDocuments_SiteId_PageTranslationId",
            table: "PageDocuments");

        migrationBuilder.DropIndex(
            name: "IX_NotificationTemplates_SiteId_Key_Culture",
            table: "NotificationTemplates");

        migrationBuilder.DropIndex(
            name: "IX_Menus_SiteId_SystemName",
            table: "Menus");

        migrationBuilder.DropIndex(
            name: "IX_MenuLocationAssignments_SiteId_LocationId",
            table: "MenuLocationAssignments");

        migrationBuilder.DropIndex(
            name: "IX_MenuItemTranslations_MenuItemId",
            table: "MenuItemTranslations");

        migrationBuilder.DropIndex(
            name: "IX_MenuItemTranslations_SiteId_MenuItemId_LanguageId",
            table: "MenuItemTranslations");

        migrationBuilder.DropIndex(
            name: "IX_MediaFolders_SiteId_StoragePath",
            table: "MediaFolders");

        migrationBuilder.DropIndex(
            name: "IX_MediaFiles_SiteId_StorageName",
            table: "MediaFiles");

        migrationBuilder.DropIndex(
            name: "IX_FormUploads_SiteId_StorageName",
            table: "FormUploads");

        migrationBuilder.DropIndex(
            name: "IX_ContentRoutes_SiteId_Culture_Slug",
            table: "ContentRoutes");

        migrationBuilder.DropIndex(
            name: "IX_ContentRevisions_SiteId_EntityType_EntityId_RevisionNumber",
            table: "ContentRevisions");

        migrationBuilder.DropIndex(
            name: "IX_ContentAutosaves_SiteId_EntityType_EntityId_UserId",
            table: "ContentAutosaves");

        // From here, SiteId is removed from every scoped table, including tables such as
        // WorkflowRuns and Blocks that had no index dropped above. The site each row belonged to
        // is discarded with the column.
        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Workflows");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "WorkflowRuns");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "WorkflowRunEntries");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "WorkflowEffectOutbox");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "TermTranslations");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Terms");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "TermRelations");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Templates");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "SmsCampaigns");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "RedirectRules");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "PostTranslations");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Posts");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "PostMetadata");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "PostComments");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "PageTranslations");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Pages");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "PageMetadata");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "PageDocuments");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "NotificationTemplates");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Menus");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "MenuLocationAssignments");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "MenuItemTranslations");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "MenuItems");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "MediaFolders");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "MediaFiles");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "LayoutParts");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "FormUploads");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "FormSubmissions");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Forms");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "EntityAuditLogs");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "ContentRoutes");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "ContentRevisions");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "ContentAutosaves");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "Blocks");

        migrationBuilder.DropColumn(
            name: "SiteId",
            table: "ActivityLogs");

        // Rebuild phase: each index here is unique over the whole table. Rows that differed only
        // by site now collide. For example, two RedirectRules rows from different sites that both
        // have FromPath /about violate the FromPath index and stop the migration.
        migrationBuilder.CreateIndex(
            name: "IX_Workflows_Series_Version",
            table: "Workflows",
            columns: new[] { "SeriesId", "Version" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "UX_WorkflowEffectOutbox_IdempotencyKey",
            table: "WorkflowEffectOutbox",
            column: "IdempotencyKey",
            unique: true);

        // Allows one translation per term and language. Term 7 with LanguageId 2 may appear only
        // once in the table, however many sites used it before.
        migrationBuilder.CreateIndex(
            name: "IX_TermTranslations_TermId_LanguageId",
            table: "TermTranslations",
            columns: new[] { "TermId", "LanguageId" },
            unique: true);

        // The filter limits the rule to rows that are default and not deleted, so each TaxonomyId
        // can have at most one live default term. For example, taxonomy 5 with two rows where
        // IsDefault = 1 passes only if one of them has IsDeleted = 1. Non-default terms are
        // unrestricted.
        migrationBuilder.CreateIndex(
            name: "IX_Terms_TaxonomyId",
            table: "Terms",
            column: "TaxonomyId",
            unique: true,
            filter: "[IsDefault] = 1 AND [IsDeleted] = 0");

        migrationBuilder.CreateIndex(
            name: "IX_RedirectRules_FromPath",
            table: "RedirectRules",
            column: "FromPath",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PostTranslations_PostId_LanguageId",
            table: "PostTranslations",
            columns: new[] { "PostId", "LanguageId" },
            unique: true);

        // This index and the next one split metadata by whether PostTranslationId is set. Rows
        // without a translation are unique by PostId, Owner and Key. Rows with one are unique by
        // the same columns plus PostTranslationId. A post can therefore hold the same Owner and
        // Key once at post level and once for each translation.
        migrationBuilder.CreateIndex(
            name: "IX_PostMetadata_PostId_Owner_Key",
            table: "PostMetadata",
            columns: new[] { "PostId", "Owner", "Key" },
            unique: true,
            filter: "[PostTranslationId] IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_PostMetadata_PostId_PostTranslationId_Owner_Key",
            table: "PostMetadata",
            columns: new[] { "PostId", "PostTranslationId", "Owner", "Key" },
            unique: true,
            filter: "[PostTranslationId] IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_PageTranslations_PageId_LanguageId",
            table: "PageTranslations",
            columns: new[] { "PageId", "LanguageId" },
            unique: true);

        // Uses the same null and not-null split as PostMetadata, keyed on PageId and
        // PageTranslationId.
        migrationBuilder.CreateIndex(
            name: "IX_PageMetadata_PageId_Owner_Key",
            table: "PageMetadata",
            columns: new[] { "PageId", "Owner", "Key" },
            unique: true,
            filter: "[PageTranslationId] IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_PageMetadata_PageId_PageTranslationId_Owner_Key",
            table: "PageMetadata",
            columns: new[] { "PageId", "PageTranslationId", "Owner", "Key" },
            unique: true,
            filter: "[PageTranslationId] IS NOT NULL");

        // Allows at most one PageDocuments row per PageTranslationId across the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_PageDocuments_PageTranslationId",
            table: "PageDocuments",
            column: "PageTranslationId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_NotificationTemplates_Key_Culture",
            table: "NotificationTemplates",
            columns: new[] { "Key", "Culture" },
            unique: true);

        // SystemName must now be unique across all menus rather than within a site.
        migrationBuilder.CreateIndex(
            name: "IX_Menus_SystemName",
            table: "Menus",
            column: "SystemName",
            unique: true);

        // Allows only one MenuLocationAssignments row for each LocationId.
        migrationBuilder.CreateIndex(
            name: "IX_MenuLocationAssignments_LocationId",
            table: "MenuLocationAssignments",
            column: "LocationId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_MenuItemTranslations_MenuItemId_LanguageId",
            table: "MenuItemTranslations",
            columns: new[] { "MenuItemId", "LanguageId" },
            unique: true);

        // Without the IS NOT NULL filter, a SQL Server unique index would allow only one row with
        // a null StoragePath. The filter lets any number of folders have no path while paths that
        // are set stay unique.
        migrationBuilder.CreateIndex(
            name: "IX_MediaFolders_StoragePath",
            table: "MediaFolders",
            column: "StoragePath",
            unique: true,
            filter: "[StoragePath] IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_MediaFiles_StorageName",
            table: "MediaFiles",
            column: "StorageName",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_FormUploads_StorageName",
            table: "FormUploads",
            column: "StorageName",
            unique: true);

        // Only active routes must be unique by Culture and Slug, so inactive routes may repeat a
        // pair. For example, an inactive route and an active route that both use culture en and
        // slug news pass, but a second active one fails.
        migrationBuilder.CreateIndex(
            name: "IX_ContentRoutes_Culture_Slug",
            table: "ContentRoutes",
            columns: new[] { "Culture", "Slug" },
            unique: true,
            filter: "[IsActive] = 1");

        // Revision numbers are unique per EntityType and EntityId pair: a given pair can hold
        // RevisionNumber 3 only once.
        migrationBuilder.CreateIndex(
            name: "IX_ContentRevisions_EntityType_EntityId_RevisionNumber",
            table: "ContentRevisions",
            columns: new[] { "EntityType", "EntityId", "RevisionNumber" },
            unique: true);

        // Allows one autosave per entity and user. A user editing the same entity keeps a single
        // row, while different users each get their own.
        migrationBuilder.CreateIndex(
            name: "IX_ContentAutosaves_EntityType_EntityId_UserId",
            table: "ContentAutosaves",
            columns: new[] { "EntityType", "EntityId", "UserId" },
            unique: true);
    }
}
