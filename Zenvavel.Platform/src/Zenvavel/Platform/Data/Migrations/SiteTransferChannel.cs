/*
 * Defines an Entity Framework Core migration that creates the TransferGrants and TransferSessions
 * tables, with their primary keys and indexes, when applied, and drops both tables when rolled
 * back. The column types (uniqueidentifier, nvarchar, datetimeoffset) are SQL Server types, so the
 * migration targets that provider. The two tables point at each other only through the nullable
 * TransferSessions.GrantId and TransferGrants.SessionId columns. No foreign key is declared, so
 * the database does not check those values, and either table can be created or dropped first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations;

/// <summary>
/// Adds the <c>TransferSessions</c> and <c>TransferGrants</c> tables.
/// </summary>
[DbContext(typeof(PlatformDbContext))]
[Migration("20260901000000_SiteTransferChannel")]
public partial class SiteTransferChannel : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A grant row needs values only for its non-nullable columns: segments, name, code hash,
        // hint, byte limit, expiry and creation time. Consumption, revocation and the linked
        // session stay NULL until set, and the audit columns at the end repeat in
        // TransferSessions.
        migrationBuilder.CreateTable(
            name: "TransferGrants",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                AllowedSegments = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                CodeHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                DisplayHint = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                MaxBytes = table.Column<long>(type: "bigint", nullable: false),
                ExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                ConsumedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                ConsumedIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                PeerHost = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                RevokedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                SessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
            },
            constraints: table =>
            {
                // No database default is declared for Id, so the inserting side must supply each
                // Guid.
                table.PrimaryKey("PK_TransferGrants", x => x.Id);
            });

        // TotalBytes and ReceivedBytes are non-nullable bigint, so every session row holds both
        // counts and sizes beyond the 32-bit range fit. Sha256 allows 64 characters, the length of
        // a SHA-256 digest written as hex.
        migrationBuilder.CreateTable(
            name: "TransferSessions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Segments = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                Direction = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                Status = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                GrantId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ProtectedSessionKey = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                RemoteUrl = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                RemoteHost = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                FileName = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                TotalBytes = table.Column<long>(type: "bigint", nullable: false),
                ReceivedBytes = table.Column<long>(type: "bigint", nullable: false),
                Sha256 = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                ErrorMessage = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                BackupRecordId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                StartedBy = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                StartedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                CompletedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                LastActivityUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                CreatedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ModifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                ModifiedById = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransferSessions", x => x.Id);
            });

        // The unique index makes the database reject a second grant with the same CodeHash, so a
        // lookup by hash returns at most one row.
        migrationBuilder.CreateIndex(
            name: "IX_TransferGrants_CodeHash",
            table: "TransferGrants",
            column: "CodeHash",
            unique: true);

        // Lets range queries on expiry, such as finding grants whose ExpiresOnUtc is before a
        // given time, avoid scanning the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_TransferGrants_ExpiresOnUtc",
            table: "TransferGrants",
            column: "ExpiresOnUtc");

        // Direction is the leading column, so this index serves queries that filter on Direction
        // and then order or range on StartedOnUtc. It does not serve queries on StartedOnUtc
        // alone, which is why the next index exists.
        migrationBuilder.CreateIndex(
            name: "IX_TransferSessions_Direction_StartedOnUtc",
            table: "TransferSessions",
            columns: new[] { "Direction", "StartedOnUtc" });

        // Covers StartedOnUtc ordering or ranges when no Direction filter is given.
        migrationBuilder.CreateIndex(
            name: "IX_TransferSessions_StartedOnUtc",
            table: "TransferSessions",
            column: "StartedOnUtc");

        // Suits lookups such as sessions in one status whose last activity is before a cutoff.
        // LastActivityUtc is nullable, so sessions with no recorded activity appear as NULL keys
        // within each status.
        migrationBuilder.CreateIndex(
            name: "IX_TransferSessions_Status_LastActivityUtc",
            table: "TransferSessions",
            columns: new[] { "Status", "LastActivityUtc" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table also removes its indexes. No foreign keys link the two tables, so the
        // drop order does not matter.
        migrationBuilder.DropTable(
            name: "TransferGrants");

        // After rollback every grant and session row is gone, because the data lives only in these
        // two tables.
        migrationBuilder.DropTable(
            name: "TransferSessions");
    }
}
