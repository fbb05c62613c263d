/*
 * Creates, for SQL Server, the three tables behind SMS sending: a log of individual messages, the
 * configured provider accounts, and mappings from template codes to provider-specific template
 * ids. Up builds the tables first and their indexes after, because each index names a table that
 * must already exist; Down removes all three tables again. No foreign keys are declared, so the
 * ProviderConfigId columns in the messages and mapping tables are plain GUIDs that the database
 * does not check against SmsProviders.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per message. Only Recipient, the four int columns and CreatedOnUtc are
            // required, so template fields, free Text and all provider and delivery details may be
            // empty. Cost is decimal(18,2), which holds 16 integer digits and 2 fractional digits.
            migrationBuilder.CreateTable(
                name: "SmsMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Recipient = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    TemplateCode = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    ProviderTemplateId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    ParametersJson = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    Text = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Priority = table.Column<int>(type: "int", nullable: false),
                    ProviderConfigId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ProviderId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ProviderMessageId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    BatchId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Cost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    DeliveryState = table.Column<int>(type: "int", nullable: false),
                    DeliveryDetail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ScheduledForUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    SentOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    DeliveredOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    ErrorCode = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ErrorMessage = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    SentByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CampaignId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RelatedType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    RelatedId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    DedupeKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    // No column here has a database default, so every insert must supply its own
                    // Id.
                    table.PrimaryKey("PK_SmsMessages", x => x.Id);
                });

            // One row per configured provider account. SettingsJson is an unbounded nvarchar(max)
            // and is required. IsDeleted with DeletedOnUtc marks a row as deleted without removing
            // it, so deleted providers stay in the table and in its index.
            migrationBuilder.CreateTable(
                name: "SmsProviders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ProviderId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    SettingsJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    Priority = table.Column<int>(type: "int", nullable: false),
                    DailyLimit = table.Column<int>(type: "int", nullable: false),
                    LastTestUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastTestSucceeded = table.Column<bool>(type: "bit", nullable: true),
                    LastTestError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    LastCredit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    LastCreditUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    // Like the messages table, Id gets no database default and must come from the
                    // inserting code.
                    table.PrimaryKey("PK_SmsProviders", x => x.Id);
                });

            // Maps a TemplateCode to the ProviderTemplateId used by one provider configuration.
            // TemplateCode, ProviderConfigId and ProviderTemplateId are required here, while the
            // same columns in SmsMessages are nullable.
            migrationBuilder.CreateTable(
                name: "SmsTemplateMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TemplateCode = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ProviderConfigId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProviderTemplateId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    IsPreferred = table.Column<bool>(type: "bit", nullable: false),
                    SampleText = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Note = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on the GUID Id, again supplied by the inserting code.
                    table.PrimaryKey("PK_SmsTemplateMappings", x => x.Id);
                });

            // Only rows with Status equal to 3 and a non-null ProviderMessageId enter this index,
            // ordered by SentOnUtc. SQL Server uses a filtered index only when the query's
            // predicate implies the filter, so a query comparing Status to a parameter instead of
            // the literal 3 may not use it.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_AwaitingDelivery",
                table: "SmsMessages",
                column: "SentOnUtc",
                filter: "[Status] = 3 AND [ProviderMessageId] IS NOT NULL");

            // The filter leaves messages without a CampaignId out of the index. Lookups by
            // CampaignId can seek on it, optionally narrowed further by Status.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_CampaignId_Status",
                table: "SmsMessages",
                columns: new[] { "CampaignId", "Status" },
                filter: "[CampaignId] IS NOT NULL");

            // Supports range scans and ordering over all messages by creation time.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_CreatedOnUtc",
                table: "SmsMessages",
                column: "CreatedOnUtc");

            // This index is not unique, so the database accepts any number of rows with the same
            // DedupeKey. Finding earlier rows for a key, for example within a time range on
            // CreatedOnUtc, is left to queries. Rows whose DedupeKey is null are not indexed.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_DedupeKey_CreatedOnUtc",
                table: "SmsMessages",
                columns: new[] { "DedupeKey", "CreatedOnUtc" },
                filter: "[DedupeKey] IS NOT NULL");

            // Recipient is required, so every message is in this index, which gives one
            // recipient's messages ordered by creation time.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_Recipient_CreatedOnUtc",
                table: "SmsMessages",
                columns: new[] { "Recipient", "CreatedOnUtc" });

            // Only RelatedType is in the filter, so a row with a null RelatedType but a non-null
            // RelatedId is left out of this index.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_RelatedType_RelatedId",
                table: "SmsMessages",
                columns: new[] { "RelatedType", "RelatedId" },
                filter: "[RelatedType] IS NOT NULL");

            // Lets a query read the messages in one Status in creation order without a separate
            // sort.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessages_Status_CreatedOnUtc",
                table: "SmsMessages",
                columns: new[] { "Status", "CreatedOnUtc" });

            // Orders providers by Priority within each IsEnabled value. IsDeleted is not part of
            // the key, so soft-deleted providers appear here as well.
            migrationBuilder.CreateIndex(
                name: "IX_SmsProviders_IsEnabled_Priority",
                table: "SmsProviders",
                columns: new[] { "IsEnabled", "Priority" });

            // This index is non-unique and gives the enabled or disabled mappings for one template
            // code.
            migrationBuilder.CreateIndex(
                name: "IX_SmsTemplateMappings_TemplateCode_IsEnabled",
                table: "SmsTemplateMappings",
                columns: new[] { "TemplateCode", "IsEnabled" });

            // Allows at most one mapping per template code and provider configuration, and a
            // second insert for the same pair fails with a unique-key violation. IsEnabled is not
            // part of the key, so a disabled mapping still blocks a new one for the same pair.
            migrationBuilder.CreateIndex(
                name: "IX_SmsTemplateMappings_TemplateCode_ProviderConfigId",
                table: "SmsTemplateMappings",
                columns: new[] { "TemplateCode", "ProviderConfigId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A null schema means the default schema. Dropping a table removes its indexes and all
            // its rows.
            migrationBuilder.DropTable("SmsMessages", (string)null);
            // No foreign keys link these tables, so the order of the three drops does not matter.
            migrationBuilder.DropTable("SmsProviders", (string)null);
            // After this last drop, none of the tables or indexes created by Up remain.
            migrationBuilder.DropTable("SmsTemplateMappings", (string)null);
        }
    }
}
