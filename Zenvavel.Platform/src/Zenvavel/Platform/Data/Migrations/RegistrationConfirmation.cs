/*
 * Migrates the schema for registration confirmation: Users gains a resend flag that is backfilled
 * to true and then made NOT NULL, plus a nullable RegistrationConfirmedOnUtc column with its own
 * index. A new RegistrationConfirmations table is created with a Guid key and indexes on
 * SecretHash and on UserId with Purpose. The target model comes from the snapshot's current model
 * rather than a copy of its own.
 */
using Microsoft.EntityFrameworkCore;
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
		// Created nullable with a default of true; on SQL Server existing rows of a nullable
		// column are left NULL, hence the backfill that follows.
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

		// ConsumedOnUtc and IpAddress are the only nullable columns here; every other value must
		// be supplied on insert.
		migrationBuilder.CreateTable(
			name: "RegistrationConfirmations",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
				UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
				Purpose = table.Column<int>(type: "int", nullable: false),
				Channel = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
				Proof = table.Column<int>(type: "int", nullable: false),
				Destination = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
				SecretHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
				Salt = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
				CreatedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
				ExpiresOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
				ConsumedOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
				Attempts = table.Column<int>(type: "int", nullable: false),
				SendCount = table.Column<int>(type: "int", nullable: false),
				LastSentOnUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
				IpAddress = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_RegistrationConfirmations", x => x.Id);
			});

		// Non-unique, so equal hashes are not rejected by the database.
		migrationBuilder.CreateIndex(
			name: "IX_RegistrationConfirmations_SecretHash",
			table: "RegistrationConfirmations",
			column: "SecretHash");

		// UserId leads the composite key, so the index also serves lookups by user alone.
		migrationBuilder.CreateIndex(
			name: "IX_RegistrationConfirmations_UserId_Purpose",
			table: "RegistrationConfirmations",
			columns: new[] { "UserId", "Purpose" });

		// Nullable with no default, so every existing user starts with NULL here.
		migrationBuilder.AddColumn<DateTimeOffset>(
			name: "RegistrationConfirmedOnUtc",
			table: "Users",
			type: "datetimeoffset",
			nullable: true);

		// Indexed so queries filtering on confirmation time can seek.
		migrationBuilder.CreateIndex(
			name: "IX_Users_RegistrationConfirmedOnUtc",
			table: "Users",
			column: "RegistrationConfirmedOnUtc");
	}

	/// <inheritdoc />
	protected override void BuildTargetModel(ModelBuilder modelBuilder) => PlatformDbContextModelSnapshot.BuildCurrentModel(modelBuilder);
}
