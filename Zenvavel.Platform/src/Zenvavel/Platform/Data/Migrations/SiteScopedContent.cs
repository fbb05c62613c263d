/*
 * Rebuilds the schema in three ordered phases inside Entity Framework Core's Up step. First it
 * drops every index that is about to change. Next it adds the SiteId columns. Last it recreates
 * the unique indexes with SiteId as the leading key column. The order matters for two reasons. An
 * index cannot reference SiteId until that column exists. Two of the rebuilt indexes also keep
 * their old names, so the old ones must be gone before those names can be created again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Zenvavel.Platform.Data.Migrations;

/// <summary>
/// Scopes site-owned content rows, uniqueness constraints and outbox idempotency keys by the
/// owning site, and adds an optional site reference to audit and activity logs. Existing rows
/// start at site 1.
/// </summary>
[DbContext(typeof(PlatformDbContext))]
[Migration("20260913221021_SiteScopedContent")]
public partial class SiteScopedContent : Migration {
    /// <summary>
    /// Entity Framework Core runs this when the migration is applied. Each of the 22 drops pairs
    /// with a recreated index further down, and 28 indexes are created in total. The extra ones are
    /// plain single-column indexes on parent keys.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Dropped even though the same name is recreated below. The name must be freed before
        // CreateIndex can reuse it for the SiteId-prefixed version.
        migrationBuilder.DropIndex("IX_Workflows_Series_Version", "Workflows");
        // Same reason as the workflow index: the name UX_WorkflowEffectOutbox_IdempotencyKey is
        // reused below for the site-scoped key.
        migrationBuilder.DropIndex("UX_WorkflowEffectOutbox_IdempotencyKey", "WorkflowEffectOutbox");
        migrationBuilder.DropIndex("IX_TermTranslations_TermId_LanguageId", "TermTranslations");
        migrationBuilder.DropIndex("IX_Terms_TaxonomyId", "Terms");
        migrationBuilder.DropIndex("IX_RedirectRules_FromPath", "RedirectRules");
        migrationBuilder.DropIndex("IX_PostTranslations_PostId_LanguageId", "PostTranslations");
        migrationBuilder.DropIndex("IX_PostMetadata_PostId_Owner_Key", "PostMetadata");
        migrationBuilder.DropIndex("IX_PostMetadata_PostId_PostTranslationId_Owner_Key", "PostMetadata");
        migrationBuilder.DropIndex("IX_PageTranslations_PageId_LanguageId", "PageTranslations");
        migrationBuilder.DropIndex("IX_PageMetadata_PageId_Owner_Key", "PageMetadata");
        migrationBuilder.DropIndex("IX_PageMetadata_PageId_PageTranslationId_Owner_Key", "PageMetadata");
        migrationBuilder.DropIndex("IX_PageDocuments_PageTranslationId", "PageDocuments");
        migrationBuilder.DropIndex("IX_NotificationTemplates_Key_Culture", "NotificationTemplates");
        migrationBuilder.DropIndex("IX_Menus_SystemName", "Menus");
        migrationBuilder.DropIndex("IX_MenuLocationAssignments_LocationId", "MenuLocationAssignments");
        migrationBuilder.DropIndex("IX_MenuItemTranslations_MenuItemId_LanguageId", "MenuItemTranslations");
        migrationBuilder.DropIndex("IX_MediaFolders_StoragePath", "MediaFolders");
        migrationBuilder.DropIndex("IX_MediaFiles_StorageName", "MediaFiles");
        migrationBuilder.DropIndex("IX_FormUploads_StorageName", "FormUploads");
        migrationBuilder.DropIndex("IX_ContentRoutes_Culture_Slug", "ContentRoutes");
        migrationBuilder.DropIndex("IX_ContentRevisions_EntityType_EntityId_RevisionNumber", "ContentRevisions");
        migrationBuilder.DropIndex("IX_ContentAutosaves_EntityType_EntityId_UserId", "ContentAutosaves");

        // Non-nullable columns added to populated tables need a value for existing rows, so
        // defaultValue 1 backfills every current row with site 1. Not every table that gains
        // SiteId here gets an index in this migration. Examples include WorkflowRuns, Posts,
        // Pages, Forms and Blocks.
        migrationBuilder.AddColumn<int>("SiteId", "Workflows", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "WorkflowRuns", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "WorkflowRunEntries", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "WorkflowEffectOutbox", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "TermTranslations", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "Terms", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "TermRelations", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "Templates", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "SmsCampaigns", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "RedirectRules", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "PostTranslations", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "Posts", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "PostMetadata", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "PostComments", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "PageTranslations", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "Pages", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "PageMetadata", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "PageDocuments", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "NotificationTemplates", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "Menus", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "MenuLocationAssignments", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "MenuItemTranslations", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "MenuItems", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "MediaFolders", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "MediaFiles", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "LayoutParts", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "FormUploads", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "FormSubmissions", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "Forms", type: "int", nullable: false, defaultValue: 1);
        // Unlike the content tables, audit entries get a nullable SiteId with no default. Existing
        // audit rows keep NULL rather than being assigned to site 1, and no index is built on this
        // column here.
        migrationBuilder.AddColumn<int>("SiteId", "EntityAuditLogs", type: "int", nullable: true);
        migrationBuilder.AddColumn<int>("SiteId", "ContentRoutes", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "ContentRevisions", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "ContentAutosaves", type: "int", nullable: false, defaultValue: 1);
        migrationBuilder.AddColumn<int>("SiteId", "Blocks", type: "int", nullable: false, defaultValue: 1);
        // Activity logs follow the audit log rule: nullable, no backfill, no index.
        migrationBuilder.AddColumn<int>("SiteId", "ActivityLogs", type: "int", nullable: true);

        // The old name is kept, but uniqueness of SeriesId plus Version now holds per site. Two
        // sites can each have version 1 of series 7.
        migrationBuilder.CreateIndex("IX_Workflows_Series_Version", "Workflows", new[] { "SiteId", "SeriesId", "Version" }, unique: true);
        // Idempotency keys become unique per site only. The same key can appear once for site 1
        // and once for site 2, but not twice within a site.
        migrationBuilder.CreateIndex("UX_WorkflowEffectOutbox_IdempotencyKey", "WorkflowEffectOutbox", new[] { "SiteId", "IdempotencyKey" }, unique: true);
        migrationBuilder.CreateIndex("IX_TermTranslations_SiteId_TermId_LanguageId", "TermTranslations", new[] { "SiteId", "TermId", "LanguageId" }, unique: true);
        // The composite index above now leads with SiteId, so it no longer serves lookups or joins
        // on TermId alone. This single-column index restores that access path. The same pattern
        // repeats for PostId, PageId and MenuItemId.
        migrationBuilder.CreateIndex("IX_TermTranslations_TermId", "TermTranslations", "TermId");
        // This is a filtered unique index covering only rows with IsDefault = 1 and IsDeleted = 0.
        // It allows at most one live default term per site and taxonomy. Example: two rows with
        // site 1, taxonomy 5, both default and not deleted, make the second insert fail. If one of
        // them has IsDeleted = 1, both may exist.
        migrationBuilder.CreateIndex("IX_Terms_SiteId_TaxonomyId", "Terms", new[] { "SiteId", "TaxonomyId" }, unique: true, filter: "[IsDefault] = 1 AND [IsDeleted] = 0");
        migrationBuilder.CreateIndex("IX_RedirectRules_SiteId_FromPath", "RedirectRules", new[] { "SiteId", "FromPath" }, unique: true);
        migrationBuilder.CreateIndex("IX_PostTranslations_PostId", "PostTranslations", "PostId");
        migrationBuilder.CreateIndex("IX_PostTranslations_SiteId_PostId_LanguageId", "PostTranslations", new[] { "SiteId", "PostId", "LanguageId" }, unique: true);
        migrationBuilder.CreateIndex("IX_PostMetadata_PostId", "PostMetadata", "PostId");
        // Post metadata is split by whether PostTranslationId is set. This index covers only
        // post-level rows (NULL translation), keyed by site, post, Owner and Key.
        migrationBuilder.CreateIndex("IX_PostMetadata_SiteId_PostId_Owner_Key", "PostMetadata", new[] { "SiteId", "PostId", "Owner", "Key" }, unique: true, filter: "[PostTranslationId] IS NULL");
        // Translation-level rows are covered here, keyed additionally by translation. Because the
        // two filters are disjoint, a post-level entry and a translation-level entry with the same
        // Owner and Key can coexist. Two entries for the same translation with the same Owner and
        // Key cannot.
        migrationBuilder.CreateIndex("IX_PostMetadata_SiteId_PostId_PostTranslationId_Owner_Key", "PostMetadata", new[] { "SiteId", "PostId", "PostTranslationId", "Owner", "Key" }, unique: true, filter: "[PostTranslationId] IS NOT NULL");
        migrationBuilder.CreateIndex("IX_PageTranslations_PageId", "PageTranslations", "PageId");
        migrationBuilder.CreateIndex("IX_PageTranslations_SiteId_PageId_LanguageId", "PageTranslations", new[] { "SiteId", "PageId", "LanguageId" }, unique: true);
        migrationBuilder.CreateIndex("IX_PageMetadata_PageId", "PageMetadata", "PageId");
        // Page metadata mirrors the post metadata split. This index holds page-level rows where
        // PageTranslationId is NULL.
        migrationBuilder.CreateIndex("IX_PageMetadata_SiteId_PageId_Owner_Key", "PageMetadata", new[] { "SiteId", "PageId", "Owner", "Key" }, unique: true, filter: "[PageTranslationId] IS NULL");
        migrationBuilder.CreateIndex("IX_PageMetadata_SiteId_PageId_PageTranslationId_Owner_Key", "PageMetadata", new[] { "SiteId", "PageId", "PageTranslationId", "Owner", "Key" }, unique: true, filter: "[PageTranslationId] IS NOT NULL");
        // At most one document per page translation within a site.
        migrationBuilder.CreateIndex("IX_PageDocuments_SiteId_PageTranslationId", "PageDocuments", new[] { "SiteId", "PageTranslationId" }, unique: true);
        migrationBuilder.CreateIndex("IX_NotificationTemplates_SiteId_Key_Culture", "NotificationTemplates", new[] { "SiteId", "Key", "Culture" }, unique: true);
        migrationBuilder.CreateIndex("IX_Menus_SiteId_SystemName", "Menus", new[] { "SiteId", "SystemName" }, unique: true);
        // Each menu location can have only one assignment per site.
        migrationBuilder.CreateIndex("IX_MenuLocationAssignments_SiteId_LocationId", "MenuLocationAssignments", new[] { "SiteId", "LocationId" }, unique: true);
        migrationBuilder.CreateIndex("IX_MenuItemTranslations_MenuItemId", "MenuItemTranslations", "MenuItemId");
        migrationBuilder.CreateIndex("IX_MenuItemTranslations_SiteId_MenuItemId_LanguageId", "MenuItemTranslations", new[] { "SiteId", "MenuItemId", "LanguageId" }, unique: true);
        // Folders without a StoragePath fall outside the filter. Any number of them may exist,
        // while non-null paths must be unique within a site.
        migrationBuilder.CreateIndex("IX_MediaFolders_SiteId_StoragePath", "MediaFolders", new[] { "SiteId", "StoragePath" }, unique: true, filter: "[StoragePath] IS NOT NULL");
        migrationBuilder.CreateIndex("IX_MediaFiles_SiteId_StorageName", "MediaFiles", new[] { "SiteId", "StorageName" }, unique: true);
        migrationBuilder.CreateIndex("IX_FormUploads_SiteId_StorageName", "FormUploads", new[] { "SiteId", "StorageName" }, unique: true);
        // Only active routes are constrained. An inactive route with slug "about" in culture "en"
        // can remain alongside a new active "about" route for the same site and culture. A second
        // active one is rejected.
        migrationBuilder.CreateIndex("IX_ContentRoutes_SiteId_Culture_Slug", "ContentRoutes", new[] { "SiteId", "Culture", "Slug" }, unique: true, filter: "[IsActive] = 1");
        // Revision numbers stay unique per entity within a site, so the same entity type and id
        // under different sites number their revisions independently.
        migrationBuilder.CreateIndex("IX_ContentRevisions_SiteId_EntityType_EntityId_RevisionNumber", "ContentRevisions", new[] { "SiteId", "EntityType", "EntityId", "RevisionNumber" }, unique: true);
        // A user has at most one autosave per entity per site.
        migrationBuilder.CreateIndex("IX_ContentAutosaves_SiteId_EntityType_EntityId_UserId", "ContentAutosaves", new[] { "SiteId", "EntityType", "EntityId", "UserId" }, unique: true);
    }
}
