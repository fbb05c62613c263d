using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    public partial class SmsBlocklistAndOtp : Migration
    {
    }
}
