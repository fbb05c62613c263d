using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260814103750_ApiRefreshTokenSessionCeiling")]
    public partial class ApiRefreshTokenSessionCeiling : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "AbsoluteExpiresAtUtc",
                table: "ApiRefreshTokens",
                type: "datetime2",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.Sql("UPDATE [ApiRefreshTokens] SET [AbsoluteExpiresAtUtc] = [ExpiresAtUtc] WHERE [AbsoluteExpiresAtUtc] < '2000-01-01';");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AbsoluteExpiresAtUtc",
                table: "ApiRefreshTokens");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) => PlatformDbContextModelSnapshot.BuildCurrentModel(modelBuilder);
    }
}
