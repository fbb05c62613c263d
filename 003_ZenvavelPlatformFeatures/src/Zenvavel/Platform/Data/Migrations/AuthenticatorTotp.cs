using Microsoft.EntityFrameworkCore.Migrations;

namespace Zenvavel.Platform.Data.Migrations;

public partial class AuthenticatorTotp : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The UPDATE must run before the drops because its join reads UserTotpCredentials. Only
        // users holding a credential are touched; the new stamp signs them out.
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

        // Recovery codes go first, ahead of the credentials table.
        migrationBuilder.DropTable(
            name: "UserTotpRecoveryCodes");

        migrationBuilder.DropTable(
            name: "UserTotpCredentials");
    }
}
