/*
 * EF Core migration that adds per-user TOTP authenticator storage: a credentials table keyed by
 * user and a recovery-code table hanging off it. Up creates the credentials table first because
 * the recovery-code foreign key references it, then adds a unique index on recovery codes. Down
 * reverses this, but first clears two-factor for affected users so none stay flagged as enabled
 * once their credential rows are gone.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Zenvavel.Platform.Data.Migrations;

public partial class AuthenticatorTotp : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // UserId is both primary and foreign key, so each user has at most one credential row.
        // RowVersion is a SQL Server rowversion that EF treats as a concurrency token. Only
        // LastUsedTimeStep and FailedAttemptCount are non-nullable besides the keys.
        migrationBuilder.CreateTable(
            name: "UserTotpCredentials",
            columns: table => new
            {
                UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                SecretCipher = table.Column<string>(type: "nvarchar(max)", nullable: true),
                EnabledOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                LastUsedTimeStep = table.Column<long>(type: "bigint", nullable: false),
                PendingSecretCipher = table.Column<string>(type: "nvarchar(max)", nullable: true),
                PendingCreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                PendingExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                LastVerifiedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                FailedAttemptCount = table.Column<int>(type: "int", nullable: false),
                LockedUntilUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                // Cascade delete means removing a Users row also removes its credential row.
                table.PrimaryKey("PK_UserTotpCredentials", x => x.UserId);
                table.ForeignKey(
                    name: "FK_UserTotpCredentials_Users_UserId",
                    column: x => x.UserId,
                    principalTable: "Users",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "UserTotpRecoveryCodes",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                CodeFingerprint = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                UsedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UserTotpRecoveryCodes", x => x.Id);
                // Codes reference the credentials table rather than Users, so deleting a
                // credential row removes its codes. Deleting a user cascades through both tables.
                table.ForeignKey(
                    name: "FK_UserTotpRecoveryCodes_UserTotpCredentials_UserId",
                    column: x => x.UserId,
                    principalTable: "UserTotpCredentials",
                    principalColumn: "UserId",
                    onDelete: ReferentialAction.Cascade);
            });

        // The uniqueness is per user: two users may share a fingerprint, but one user cannot hold
        // the same fingerprint twice.
        migrationBuilder.CreateIndex(
            name: "IX_UserTotpRecoveryCodes_UserId_CodeFingerprint",
            table: "UserTotpRecoveryCodes",
            columns: new[] { "UserId", "CodeFingerprint" },
            unique: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This must run before the drops because it joins on UserTotpCredentials. Only users who
        // have a credential row and TwoFactorEnabled = 1 are changed. Each gets a fresh GUID
        // security stamp, so anything checked against the old stamp no longer matches.
        migrationBuilder.Sql(
            """
            UPDATE [users]
            SET [users].[TwoFactorEnabled] = CAST(0 AS bit),
                [users].[SecurityStamp] = CONVERT(nvarchar(36), NEWID())
            FROM [Users] AS [users]
            INNER JOIN [UserTotpCredentials] AS [credentials]
                ON [credentials].[UserId] = [users].[Id]
            WHERE [users].[TwoFactorEnabled] = CAST(1 AS bit);
            """);

        // The child table is dropped first because its foreign key depends on UserTotpCredentials.
        migrationBuilder.DropTable(
            name: "UserTotpRecoveryCodes");

        migrationBuilder.DropTable(
            name: "UserTotpCredentials");
    }
}
