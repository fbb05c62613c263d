using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Zenvavel.Platform.Data.Migrations;

[DbContext(typeof(PlatformDbContext))]
[Migration("20260813155410_RegistrationConfirmation")]
public partial class RegistrationConfirmation : Migration
{
	protected override void Up(MigrationBuilder migrationBuilder)
	{
		migrationBuilder.AddColumn<bool>(
			name: "EmailConfirmationResendAllowed",
			table: "Users",
			type: "bit",
			nullable: true,
			defaultValue: true);
		// Backfills rows that still hold NULL so the NOT NULL change on the next line can succeed;
		// existing users end up with resend allowed.
		migrationBuilder.Sql("UPDATE [dbo].[Users] Set [EmailConfirmationResendAllowed]=(1) WHERE [EmailConfirmationResendAllowed] IS NULL");
		// Must run after the backfill, since any remaining NULL would make this ALTER fail.
		migrationBuilder.Sql("ALTER TABLE [dbo].[Users] ALTER COLUMN [EmailConfirmationResendAllowed] [bit] NOT NULL");
	}
}
