/*
 * Builds the platform's base schema on SQL Server. Up creates the tables with their keys, foreign
 * keys and check constraints, then creates all indexes, and Down drops the tables. Tables that
 * others reference are created first: Forms before FormSubmissions, Menus before MenuItems, Pages
 * before PageTranslations and PageMetadata, and Users, Roles and Permissions before the tables
 * that join them. Down reverses this so no table is dropped while a foreign key still points at
 * it. Many tables share the created and modified time and user columns, and several add a deletion
 * flag and time or a rowversion.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <summary>Creates the tables that no later migration creates: Identity, permissions, pages, settings, menus, forms, localization, audit and logs.</summary>
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260701000000_InitialPlatformSchema")]
    public partial class InitialPlatformSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Activity rows keep the acting user's id and name as plain columns with no foreign
            // key to Users, so deleting a user leaves them as they are. Besides the key, only
            // Action and CreatedOnUtc are required.
            migrationBuilder.CreateTable(
                name: "ActivityLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Action = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    TargetType = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    TargetId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Comment = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IpAddress = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    UserAgent = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    CorrelationId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActivityLogs", x => x.Id);
                });

            // A block stores all of its content as one JSON string in NodesJson. IsDeleted and
            // DeletedOnUtc sit on the row itself. No foreign key in this schema points at Blocks,
            // including MenuItems.MegaBlockId.
            migrationBuilder.CreateTable(
                name: "Blocks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    NodesJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Blocks", x => x.Id);
                });

            // BaseRowVersion is a varbinary of up to 128 bytes, not a rowversion column, so the
            // database never changes it on update. ContentHash is a fixed 64-character column,
            // padded if shorter. The unique index created later allows one autosave per entity
            // type, entity and user.
            migrationBuilder.CreateTable(
                name: "ContentAutosaves",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BaseRowVersion = table.Column<byte[]>(type: "varbinary(128)", maxLength: 128, nullable: false),
                    SnapshotJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ContentHash = table.Column<string>(type: "nchar(64)", fixedLength: true, maxLength: 64, nullable: false),
                    UpdatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the key even though the unique index on entity type, entity and user
                    // identifies a row on its own.
                    table.PrimaryKey("PK_ContentAutosaves", x => x.Id);
                });

            // Maps a culture and slug to an entity named by a type string and an id. There is no
            // foreign key, so one table can point at any entity type. IsActive is required and
            // decides which rows the filtered unique index covers.
            migrationBuilder.CreateTable(
                name: "ContentRoutes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Slug = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    EntityType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContentRoutes", x => x.Id);
                });

            // EntityId is a string of up to 128 characters, not a GUID, so keys of any type fit.
            // Action holds at most 16 characters, while Changes and the entity type are required
            // and Changes is unbounded.
            migrationBuilder.CreateTable(
                name: "EntityAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityType = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    EntityId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Action = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Changes = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Origin = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IpAddress = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    UserAgent = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    CorrelationId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntityAuditLogs", x => x.Id);
                });

            // A form keeps its field definitions as JSON in FieldsJson. SuccessAction is a
            // required string of up to 16 characters, and the redirect URL, notify address and
            // RetentionDays may be null. A deletion flag and time sit on the row.
            migrationBuilder.CreateTable(
                name: "Forms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    FieldsJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SubmitLabel = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    SuccessMessage = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    SuccessAction = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    SuccessRedirectUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                    NotifyEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    RetentionDays = table.Column<int>(type: "int", nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Forms", x => x.Id);
                });

            // Regions form a tree through the nullable ParentId, which references this same table.
            // SourceId is a separate required integer that a unique index keeps distinct. Code is
            // optional, while Name and LatinName are required.
            migrationBuilder.CreateTable(
                name: "GeographicRegions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SourceId = table.Column<int>(type: "int", nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    LatinName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GeographicRegions", x => x.Id);
                    // The database rejects any Type outside 1 through 4. For example, an insert or
                    // update with Type 0 or 5 fails the check.
                    table.CheckConstraint("CK_GeographicRegions_Type", "[Type] >= 1 AND [Type] <= 4");
                    // Restrict means a region that still has child regions cannot be deleted, so
                    // children must be removed first. SQL Server does not accept a cascading
                    // delete on a self-referencing key.
                    table.ForeignKey(
                        name: "FK_GeographicRegions_GeographicRegions_ParentId",
                        column: x => x.ParentId,
                        principalTable: "GeographicRegions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per plugin id, kept distinct by a unique index. Version is a required string
            // of at most 32 characters, and IsEnabled is stored apart from installation.
            migrationBuilder.CreateTable(
                name: "InstalledPlugins",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PluginId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Version = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    InstalledOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstalledPlugins", x => x.Id);
                });

            // Languages are kept distinct by Code through a unique index. IsRtl, IsDefault and
            // IsEnabled are required bits, and DisplayOrder is a required integer.
            migrationBuilder.CreateTable(
                name: "Languages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    NativeName = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    IsRtl = table.Column<bool>(type: "bit", nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    DisplayOrder = table.Column<int>(type: "int", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Languages", x => x.Id);
                });

            // SystemName is required, at most 64 characters and unique by index. Deleting a menu
            // cascades to its items and to its location assignments through their foreign keys.
            migrationBuilder.CreateTable(
                name: "Menus",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    SystemName = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    AutoAddPages = table.Column<bool>(type: "bit", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Menus", x => x.Id);
                });

            // There is one template per Key and Culture pair, enforced by a unique index. Subject
            // is capped at 512 characters and Body is unbounded.
            migrationBuilder.CreateTable(
                name: "NotificationTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Key = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Subject = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                    Body = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationTemplates", x => x.Id);
                });

            // Links a page and one of its translations to draft and published version ids. None of
            // these columns has a foreign key in this schema. The unique index on
            // PageTranslationId allows one document per translation. RowVersion is a SQL Server
            // rowversion that the database changes on every update, so EF Core can detect a save
            // made from a stale copy.
            migrationBuilder.CreateTable(
                name: "PageDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PageTranslationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CurrentDraftVersionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CurrentPublishedVersionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PageDocuments", x => x.Id);
                });

            // Status is an integer, while Visibility, HeaderMode and FooterMode are strings. The
            // header and footer part ids are nullable and have no foreign key. Custom CSS and JS
            // are unbounded. A deletion flag and a rowversion concurrency token sit on the same
            // row. The two check constraints below tie columns together.
            migrationBuilder.CreateTable(
                name: "Pages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Visibility = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    AuthorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FeaturedMediaId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TemplateKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    AllowComments = table.Column<bool>(type: "bit", nullable: false),
                    PublishedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ScheduledForUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    PasswordHash = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    UseBlankCanvas = table.Column<bool>(type: "bit", nullable: false),
                    HeaderMode = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    HeaderPartId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    FooterMode = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    FooterPartId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CustomCss = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomJs = table.Column<string>(type: "nvarchar(max)", nullable: true),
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
                    table.PrimaryKey("PK_Pages", x => x.Id);
                    // A page whose Visibility is 'PasswordProtected' must have a PasswordHash. Any
                    // other visibility may leave it null.
                    table.CheckConstraint("CK_Pages_PasswordHash", "[Visibility] <> 'PasswordProtected' OR [PasswordHash] IS NOT NULL");
                    // Status 3 requires ScheduledForUtc to be set, and other statuses may leave it
                    // null. For example, writing Status 3 with a null time fails. The filtered
                    // index on ScheduledForUtc selects the same status value.
                    table.CheckConstraint("CK_Pages_ScheduledForUtc", "[Status] <> 3 OR [ScheduledForUtc] IS NOT NULL");
                });

            // SystemName is unique, while DisplayName and Category are required. Permission rows
            // are shared by RolePermissions and UserPermissions, and deleting one cascades to
            // both.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SystemName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Category = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Permissions", x => x.Id);
                });

            // Comments attach to content by ContentId and ContentType with no foreign key, and
            // nest through ParentId. Author email and IP are kept as fixed 64-character hash
            // columns beside the optional plain email. Body is nvarchar(max), so the 5000 recorded
            // as maxLength is not a limit of the column itself. Status is a string, and RowVersion
            // gives a concurrency token.
            migrationBuilder.CreateTable(
                name: "PostComments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ContentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    AuthorUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    AuthorName = table.Column<string>(type: "nvarchar(160)", maxLength: 160, nullable: false),
                    AuthorEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    AuthorEmailHash = table.Column<string>(type: "nchar(64)", fixedLength: true, maxLength: 64, nullable: true),
                    AuthorWebsite = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Body = table.Column<string>(type: "nvarchar(max)", maxLength: 5000, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    IpHash = table.Column<string>(type: "nchar(64)", fixedLength: true, maxLength: 64, nullable: true),
                    UserAgent = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModeratedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModeratedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostComments", x => x.Id);
                    // No delete action is given, so the database default applies: a comment that
                    // still has replies cannot be deleted until the replies are.
                    table.ForeignKey(
                        name: "FK_PostComments_PostComments_ParentId",
                        column: x => x.ParentId,
                        principalTable: "PostComments",
                        principalColumn: "Id");
                });

            // FromPath is unique, so each source path has at most one rule. ToPath and the
            // permanent and preserve-query-string flags are required on every rule.
            migrationBuilder.CreateTable(
                name: "RedirectRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FromPath = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    ToPath = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    IsPermanent = table.Column<bool>(type: "bit", nullable: false),
                    PreserveQueryString = table.Column<bool>(type: "bit", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RedirectRules", x => x.Id);
                });

            // Identity's role table with Description and IsSystemRole added. Name and
            // NormalizedName are nullable, and the filtered RoleNameIndex keeps non-null
            // normalized names unique.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    IsSystemRole = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // Keyed by site and key together, so the same key can hold a different payload on each
            // site. SiteId defaults to 1 when an insert leaves it out. Owner and an integer
            // Version are required beside the unbounded Payload.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    SiteId = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    Owner = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Version = table.Column<int>(type: "int", nullable: false),
                    Payload = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // SiteId leads the composite key, so the same Key can repeat across sites. For
                    // example, (1, 'theme') and (2, 'theme') are distinct rows, while a second (1,
                    // 'theme') fails.
                    table.PrimaryKey("PK_Settings", x => new { x.SiteId, x.Key });
                });

            // Log rows have no foreign keys. Level is an integer and EventId is required. Message
            // is capped at 4000 characters, while Exception is unbounded. The user, request and
            // trace columns are all optional.
            migrationBuilder.CreateTable(
                name: "SystemLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    Level = table.Column<int>(type: "int", nullable: false),
                    Category = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    EventId = table.Column<int>(type: "int", nullable: false),
                    EventName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Message = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: false),
                    ExceptionType = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Exception = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RequestPath = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    RequestMethod = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: true),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IpAddress = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CorrelationId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    TraceId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    MachineName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemLogs", x => x.Id);
                });

            // Templates have the same shape as Blocks, with content in NodesJson and a deletion
            // flag and time. They add a required Kind string of up to 16 characters.
            migrationBuilder.CreateTable(
                name: "Templates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    NodesJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Templates", x => x.Id);
                });

            // Key is unique on its own, so a key appears in one group only. The separate Group and
            // Key index serves listing a group's strings. IsDeclared and the nullable
            // LastSeenOnUtc are stored per string.
            migrationBuilder.CreateTable(
                name: "TranslationStrings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Key = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    DefaultText = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    Group = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    IsDeclared = table.Column<bool>(type: "bit", nullable: false),
                    LastSeenOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TranslationStrings", x => x.Id);
                });

            // Identity's user table extended with profile columns and an avatar media id that has
            // no foreign key. RegistrationSource defaults to 'local' when an insert leaves it out.
            // NationalCode holds at most 10 characters and is unique among non-null values.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    FirstName = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                    LastName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    NationalCode = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    ProfileCompletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    AvatarMediaId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    RegistrationSource = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "local"),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SecurityStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "bit", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "bit", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Each submission belongs to one form and keeps its answers as JSON in PayloadJson.
            // The client IP is kept only as a hash of up to 64 characters.
            migrationBuilder.CreateTable(
                name: "FormSubmissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FormDefinitionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PayloadJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    IpHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    UserAgent = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    SourceUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormSubmissions", x => x.Id);
                    // Cascade deletes a form's submissions together with the form row.
                    table.ForeignKey(
                        name: "FK_FormSubmissions_Forms_FormDefinitionId",
                        column: x => x.FormDefinitionId,
                        principalTable: "Forms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Items belong to a menu and nest through ParentId. SourceType defaults to 'custom',
            // and ObjectId and MegaBlockId are nullable with no foreign key. MegaKind, MegaColumns
            // and Order are required integers.
            migrationBuilder.CreateTable(
                name: "MenuItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MenuId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    SourceType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false, defaultValue: "custom"),
                    ObjectId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Target = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    CssClasses = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Rel = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Icon = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    IsMegaMenu = table.Column<bool>(type: "bit", nullable: false),
                    MegaKind = table.Column<int>(type: "int", nullable: false),
                    MegaColumns = table.Column<int>(type: "int", nullable: false),
                    MegaBlockId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Order = table.Column<int>(type: "int", nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MenuItems", x => x.Id);
                    // Restrict blocks deleting an item that still has child items. SQL Server does
                    // not accept a cascading delete on a self-referencing key.
                    table.ForeignKey(
                        name: "FK_MenuItems_MenuItems_ParentId",
                        column: x => x.ParentId,
                        principalTable: "MenuItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a menu cascades to its items, and from them to their translations.
                    table.ForeignKey(
                        name: "FK_MenuItems_Menus_MenuId",
                        column: x => x.MenuId,
                        principalTable: "Menus",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index on LocationId lets a location hold at most one menu, while one menu
            // may fill several locations. Assignments go away when their menu is deleted.
            migrationBuilder.CreateTable(
                name: "MenuLocationAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LocationId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    MenuId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MenuLocationAssignments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MenuLocationAssignments_Menus_MenuId",
                        column: x => x.MenuId,
                        principalTable: "Menus",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one page's content in one language, with the SEO settings flattened into
            // Seo_-prefixed columns on the same row. The robots flags are required bits, while the
            // numeric limits and sitemap fields may be null. A unique index allows one row per
            // page and language.
            migrationBuilder.CreateTable(
                name: "PageTranslations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LanguageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Title = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    Slug = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    Body = table.Column<string>(type: "nvarchar(max)", nullable: true),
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
                    table.PrimaryKey("PK_PageTranslations", x => x.Id);
                    // Deleting a page removes its translations, and through them nothing else,
                    // since PageMetadata's translation key has no cascade.
                    table.ForeignKey(
                        name: "FK_PageTranslations_Pages_PageId",
                        column: x => x.PageId,
                        principalTable: "Pages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An integer identity column starting at 1 and stepping by 1, so the database assigns
            // each claim's id on insert.
            migrationBuilder.CreateTable(
                name: "RoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClaimType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClaimValue = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RoleClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RoleClaims_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A join table keyed by role and permission together, so a pair can appear only once.
            // Deleting either the role or the permission removes the pair.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PermissionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissions", x => new { x.RoleId, x.PermissionId });
                    table.ForeignKey(
                        name: "FK_RolePermissions_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RolePermissions_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TranslationValues",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TranslationStringId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Value = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: false),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TranslationValues", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TranslationValues_TranslationStrings_TranslationStringId",
                        column: x => x.TranslationStringId,
                        principalTable: "TranslationStrings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same identity-keyed shape as RoleClaims, with claims removed when their user is
            // deleted.
            migrationBuilder.CreateTable(
                name: "UserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClaimType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClaimValue = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserClaims_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Keyed by provider and provider key, so one external login maps to one user. The
            // nvarchar(450) key columns keep the composite key within SQL Server's 900-byte index
            // key limit.
            migrationBuilder.CreateTable(
                name: "UserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ProviderKey = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // The user id is not part of the key, so the same provider key cannot be
                    // linked to a second user.
                    table.PrimaryKey("PK_UserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_UserLogins_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Direct permission grants to a user, separate from role grants. The composite key
            // rejects granting the same permission twice, and deleting either side removes the
            // grant.
            migrationBuilder.CreateTable(
                name: "UserPermissions",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PermissionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserPermissions", x => new { x.UserId, x.PermissionId });
                    table.ForeignKey(
                        name: "FK_UserPermissions_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserPermissions_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Role membership. The composite key allows one row per user and role, and deleting
            // either side removes it.
            migrationBuilder.CreateTable(
                name: "UserRoles",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserRoles", x => new { x.UserId, x.RoleId });
                    table.ForeignKey(
                        name: "FK_UserRoles_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserRoles_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Keyed by user, provider and token name, so each user holds one value per named token
            // per provider. Value may be null and is unbounded.
            migrationBuilder.CreateTable(
                name: "UserTokens",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LoginProvider = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_UserTokens_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The per-language label, URL, title and description of a menu item. A unique index
            // allows one row per item and language, and rows go away with their item.
            migrationBuilder.CreateTable(
                name: "MenuItemTranslations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MenuItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LanguageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Culture = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Label = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Url = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    Title = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MenuItemTranslations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MenuItemTranslations_MenuItems_MenuItemId",
                        column: x => x.MenuItemId,
                        principalTable: "MenuItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Metadata entries belong to a page and, when PageTranslationId is set, to one of its
            // translations as well. Values are stored as JSON. IsProtected is a required flag.
            // Uniqueness depends on whether the translation id is null, through two filtered
            // indexes.
            migrationBuilder.CreateTable(
                name: "PageMetadata",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PageTranslationId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Owner = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Key = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ValueJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsProtected = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PageMetadata", x => x.Id);
                    // No delete action is given, so the default applies and a translation that
                    // still has metadata rows cannot be deleted on its own. A cascade here beside
                    // the one from Pages would give SQL Server two cascade paths to this table,
                    // which it does not accept.
                    table.ForeignKey(
                        name: "FK_PageMetadata_PageTranslations_PageTranslationId",
                        column: x => x.PageTranslationId,
                        principalTable: "PageTranslations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PageMetadata_Pages_PageId",
                        column: x => x.PageId,
                        principalTable: "Pages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ActivityLogs gets three separate single-column indexes, for filtering by action, by
            // time and by user.
            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogs_Action",
                table: "ActivityLogs",
                column: "Action");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogs_CreatedOnUtc",
                table: "ActivityLogs",
                column: "CreatedOnUtc");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogs_UserId",
                table: "ActivityLogs",
                column: "UserId");

            // Block names are indexed for lookup but not unique, so two blocks may share a name.
            migrationBuilder.CreateIndex(
                name: "IX_Blocks_Name",
                table: "Blocks",
                column: "Name");

            // Unique on entity type, entity and user, so a second autosave for the same user and
            // entity must update the existing row; an insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_ContentAutosaves_EntityType_EntityId_UserId",
                table: "ContentAutosaves",
                columns: new[] { "EntityType", "EntityId", "UserId" },
                unique: true);

            // Not unique, so one entity may own several routes, such as one per culture or rows
            // with IsActive cleared.
            migrationBuilder.CreateIndex(
                name: "IX_ContentRoutes_EntityType_EntityId",
                table: "ContentRoutes",
                columns: new[] { "EntityType", "EntityId" });

            // A filtered unique index: among active routes a culture and slug pair appears once.
            // For example, two active rows ('en', 'about') conflict, but an inactive row with the
            // same pair is outside the filter and allowed.
            migrationBuilder.CreateIndex(
                name: "IX_ContentRoutes_Culture_Slug",
                table: "ContentRoutes",
                columns: new[] { "Culture", "Slug" },
                unique: true,
                filter: "[IsActive] = 1");

            migrationBuilder.CreateIndex(
                name: "IX_EntityAuditLogs_CreatedOnUtc",
                table: "EntityAuditLogs",
                column: "CreatedOnUtc");

            // Serves reading the audit history of one entity, with the type first so lookups pass
            // both columns.
            migrationBuilder.CreateIndex(
                name: "IX_EntityAuditLogs_EntityType_EntityId",
                table: "EntityAuditLogs",
                columns: new[] { "EntityType", "EntityId" });

            migrationBuilder.CreateIndex(
                name: "IX_EntityAuditLogs_Origin",
                table: "EntityAuditLogs",
                column: "Origin");

            migrationBuilder.CreateIndex(
                name: "IX_EntityAuditLogs_UserId",
                table: "EntityAuditLogs",
                column: "UserId");

            // Form names are indexed but not unique.
            migrationBuilder.CreateIndex(
                name: "IX_Forms_Name",
                table: "Forms",
                column: "Name");

            // Serves listing a region's children of one type in name order. Top-level regions
            // share a null ParentId here.
            migrationBuilder.CreateIndex(
                name: "IX_GeographicRegions_ParentId_Type_Name",
                table: "GeographicRegions",
                columns: new[] { "ParentId", "Type", "Name" });

            // SourceId is unique, so inserting a second region with the same SourceId fails.
            migrationBuilder.CreateIndex(
                name: "IX_GeographicRegions_SourceId",
                table: "GeographicRegions",
                column: "SourceId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InstalledPlugins_PluginId",
                table: "InstalledPlugins",
                column: "PluginId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Languages_Code",
                table: "Languages",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Menus_SystemName",
                table: "Menus",
                column: "SystemName",
                unique: true);

            // One template per key and culture pair. A lookup that passes both values finds at
            // most one row.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationTemplates_Key_Culture",
                table: "NotificationTemplates",
                columns: new[] { "Key", "Culture" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PageDocuments_PageId",
                table: "PageDocuments",
                column: "PageId");

            // At most one document per page translation. The index on PageId alone is not unique,
            // so a page with several translations has several documents.
            migrationBuilder.CreateIndex(
                name: "IX_PageDocuments_PageTranslationId",
                table: "PageDocuments",
                column: "PageTranslationId",
                unique: true);

            // Serves an author's pages filtered by status and ordered by last modification.
            migrationBuilder.CreateIndex(
                name: "IX_Pages_AuthorId_Status_ModifiedOnUtc",
                table: "Pages",
                columns: new[] { "AuthorId", "Status", "ModifiedOnUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_Pages_FeaturedMediaId",
                table: "Pages",
                column: "FeaturedMediaId");

            // Holds only rows with status 3 that are not deleted, the same rows
            // CK_Pages_ScheduledForUtc forces to carry a time, so the index stays small.
            migrationBuilder.CreateIndex(
                name: "IX_Pages_ScheduledForUtc",
                table: "Pages",
                column: "ScheduledForUtc",
                filter: "[Status] = 3 AND [IsDeleted] = 0");

            // Serves listing pages of one status ordered by publish time.
            migrationBuilder.CreateIndex(
                name: "IX_Pages_Status_PublishedOnUtc",
                table: "Pages",
                columns: new[] { "Status", "PublishedOnUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_Category",
                table: "Permissions",
                column: "Category");

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_SystemName",
                table: "Permissions",
                column: "SystemName",
                unique: true);

            // Not unique, so many comments may share an email hash.
            migrationBuilder.CreateIndex(
                name: "IX_PostComments_AuthorEmailHash",
                table: "PostComments",
                column: "AuthorEmailHash");

            // The content key comes first, so this serves one item's comments in a culture and
            // status ordered by time. The next index leaves out the content key for lists across a
            // whole culture.
            migrationBuilder.CreateIndex(
                name: "IX_PostComments_ContentType_ContentId_Culture_Status_CreatedOnUtc",
                table: "PostComments",
                columns: new[] { "ContentType", "ContentId", "Culture", "Status", "CreatedOnUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_PostComments_Culture_Status_CreatedOnUtc",
                table: "PostComments",
                columns: new[] { "Culture", "Status", "CreatedOnUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_PostComments_ParentId",
                table: "PostComments",
                column: "ParentId");

            // Unique, so a second redirect rule for the same FromPath fails to insert.
            migrationBuilder.CreateIndex(
                name: "IX_RedirectRules_FromPath",
                table: "RedirectRules",
                column: "FromPath",
                unique: true);

            // Filtered to non-null names, so any number of roles may lack a NormalizedName while
            // named roles stay unique.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "Roles",
                column: "NormalizedName",
                unique: true,
                filter: "[NormalizedName] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_SystemLogs_Category",
                table: "SystemLogs",
                column: "Category");

            migrationBuilder.CreateIndex(
                name: "IX_SystemLogs_CorrelationId",
                table: "SystemLogs",
                column: "CorrelationId");

            migrationBuilder.CreateIndex(
                name: "IX_SystemLogs_CreatedOnUtc",
                table: "SystemLogs",
                column: "CreatedOnUtc");

            // Level leads, so this serves reading entries of one level in time order. The single
            // CreatedOnUtc index serves time ranges across all levels.
            migrationBuilder.CreateIndex(
                name: "IX_SystemLogs_Level_CreatedOnUtc",
                table: "SystemLogs",
                columns: new[] { "Level", "CreatedOnUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_Templates_Name",
                table: "Templates",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_TranslationStrings_Group_Key",
                table: "TranslationStrings",
                columns: new[] { "Group", "Key" });

            migrationBuilder.CreateIndex(
                name: "IX_TranslationStrings_Key",
                table: "TranslationStrings",
                column: "Key",
                unique: true);

            // EmailIndex is not unique, so the schema itself lets two users share a normalized
            // email.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "Users",
                column: "NormalizedEmail");

            // Filtered to non-null values, so many users may have no NationalCode while any given
            // code belongs to one user.
            migrationBuilder.CreateIndex(
                name: "IX_Users_NationalCode",
                table: "Users",
                column: "NationalCode",
                unique: true,
                filter: "[NationalCode] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Users_RegistrationSource",
                table: "Users",
                column: "RegistrationSource");

            // Filtered unique index on NormalizedUserName: null names may repeat, and non-null
            // ones may not.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "Users",
                column: "NormalizedUserName",
                unique: true,
                filter: "[NormalizedUserName] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_FormSubmissions_FormDefinitionId_CreatedOnUtc",
                table: "FormSubmissions",
                columns: new[] { "FormDefinitionId", "CreatedOnUtc" });

            // Not unique, so two items of the same menu may share an Order value. The index serves
            // reading a menu's items in order.
            migrationBuilder.CreateIndex(
                name: "IX_MenuItems_MenuId_Order",
                table: "MenuItems",
                columns: new[] { "MenuId", "Order" });

            migrationBuilder.CreateIndex(
                name: "IX_MenuItems_ParentId",
                table: "MenuItems",
                column: "ParentId");

            // Serves finding menu items that point at a given object of a given source type.
            migrationBuilder.CreateIndex(
                name: "IX_MenuItems_SourceType_ObjectId",
                table: "MenuItems",
                columns: new[] { "SourceType", "ObjectId" });

            migrationBuilder.CreateIndex(
                name: "IX_MenuLocationAssignments_MenuId",
                table: "MenuLocationAssignments",
                column: "MenuId");

            // Unique, so assigning a second menu to a taken location fails. The location must
            // first be freed.
            migrationBuilder.CreateIndex(
                name: "IX_MenuLocationAssignments_LocationId",
                table: "MenuLocationAssignments",
                column: "LocationId",
                unique: true);

            // Indexed but not unique, so two translations in the same culture may share a slug as
            // far as this table is concerned. ContentRoutes holds the unique culture and slug
            // pairs.
            migrationBuilder.CreateIndex(
                name: "IX_PageTranslations_Culture_Slug",
                table: "PageTranslations",
                columns: new[] { "Culture", "Slug" });

            migrationBuilder.CreateIndex(
                name: "IX_PageTranslations_LanguageId",
                table: "PageTranslations",
                column: "LanguageId");

            // One translation per page and language. A second insert for the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_PageTranslations_PageId_LanguageId",
                table: "PageTranslations",
                columns: new[] { "PageId", "LanguageId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_RoleClaims_RoleId",
                table: "RoleClaims",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_PermissionId",
                table: "RolePermissions",
                column: "PermissionId");

            migrationBuilder.CreateIndex(
                name: "IX_TranslationValues_Culture",
                table: "TranslationValues",
                column: "Culture");

            // One value per string and culture. Adding a culture's value a second time must update
            // the row.
            migrationBuilder.CreateIndex(
                name: "IX_TranslationValues_TranslationStringId_Culture",
                table: "TranslationValues",
                columns: new[] { "TranslationStringId", "Culture" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserClaims_UserId",
                table: "UserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_UserLogins_UserId",
                table: "UserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_UserPermissions_PermissionId",
                table: "UserPermissions",
                column: "PermissionId");

            migrationBuilder.CreateIndex(
                name: "IX_UserRoles_RoleId",
                table: "UserRoles",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_MenuItemTranslations_Culture_Label",
                table: "MenuItemTranslations",
                columns: new[] { "Culture", "Label" });

            migrationBuilder.CreateIndex(
                name: "IX_MenuItemTranslations_LanguageId",
                table: "MenuItemTranslations",
                column: "LanguageId");

            // One translation per menu item and language.
            migrationBuilder.CreateIndex(
                name: "IX_MenuItemTranslations_MenuItemId_LanguageId",
                table: "MenuItemTranslations",
                columns: new[] { "MenuItemId", "LanguageId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PageMetadata_PageTranslationId",
                table: "PageMetadata",
                column: "PageTranslationId");

            // Covers page-level entries only, those with no translation. They are unique by page,
            // owner and key, so a page may hold one page-level entry for a given owner and key.
            migrationBuilder.CreateIndex(
                name: "IX_PageMetadata_PageId_Owner_Key",
                table: "PageMetadata",
                columns: new[] { "PageId", "Owner", "Key" },
                unique: true,
                filter: "[PageTranslationId] IS NULL");

            // Covers translation-level entries only, which are unique by page, translation, owner
            // and key. For example, a page may hold one page-level entry for owner 'seo' and key
            // 'title', plus one more for each of its translations.
            migrationBuilder.CreateIndex(
                name: "IX_PageMetadata_PageId_PageTranslationId_Owner_Key",
                table: "PageMetadata",
                columns: new[] { "PageId", "PageTranslationId", "Owner", "Key" },
                unique: true,
                filter: "[PageTranslationId] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped with dependents before the tables they reference. FormSubmissions
            // goes before Forms, and MenuItemTranslations and MenuLocationAssignments before
            // MenuItems and Menus. PageMetadata goes before PageTranslations and Pages, and the
            // Identity claim and join tables before Roles, Permissions and Users. SQL Server
            // refuses to drop a table while a foreign key still references it.
            migrationBuilder.DropTable(
                name: "ActivityLogs");

            migrationBuilder.DropTable(
                name: "Blocks");

            migrationBuilder.DropTable(
                name: "ContentAutosaves");

            migrationBuilder.DropTable(
                name: "ContentRoutes");

            migrationBuilder.DropTable(
                name: "EntityAuditLogs");

            migrationBuilder.DropTable(
                name: "FormSubmissions");

            migrationBuilder.DropTable(
                name: "GeographicRegions");

            migrationBuilder.DropTable(
                name: "InstalledPlugins");

            migrationBuilder.DropTable(
                name: "Languages");

            migrationBuilder.DropTable(
                name: "MenuItemTranslations");

            migrationBuilder.DropTable(
                name: "MenuLocationAssignments");

            migrationBuilder.DropTable(
                name: "NotificationTemplates");

            migrationBuilder.DropTable(
                name: "PageDocuments");

            migrationBuilder.DropTable(
                name: "PageMetadata");

            migrationBuilder.DropTable(
                name: "PostComments");

            migrationBuilder.DropTable(
                name: "RedirectRules");

            migrationBuilder.DropTable(
                name: "RoleClaims");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "SystemLogs");

            migrationBuilder.DropTable(
                name: "Templates");

            migrationBuilder.DropTable(
                name: "TranslationValues");

            migrationBuilder.DropTable(
                name: "UserClaims");

            migrationBuilder.DropTable(
                name: "UserLogins");

            migrationBuilder.DropTable(
                name: "UserPermissions");

            migrationBuilder.DropTable(
                name: "UserRoles");

            migrationBuilder.DropTable(
                name: "UserTokens");

            // Forms can go now that FormSubmissions, its only dependent, is gone.
            migrationBuilder.DropTable(
                name: "Forms");

            // MenuItems follows MenuItemTranslations. Its self-reference does not block dropping
            // the table itself.
            migrationBuilder.DropTable(
                name: "MenuItems");

            // PageTranslations follows PageMetadata, whose foreign key referenced it.
            migrationBuilder.DropTable(
                name: "PageTranslations");

            migrationBuilder.DropTable(
                name: "TranslationStrings");

            // Permissions and Roles follow the RolePermissions, UserPermissions, RoleClaims and
            // UserRoles tables that referenced them.
            migrationBuilder.DropTable(
                name: "Permissions");

            migrationBuilder.DropTable(
                name: "Roles");

            // Menus follows MenuItems and MenuLocationAssignments.
            migrationBuilder.DropTable(
                name: "Menus");

            // Pages follows PageTranslations and PageMetadata.
            migrationBuilder.DropTable(
                name: "Pages");

            // Users goes last, after the claim, login, token, role and permission tables that
            // referenced it.
            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
