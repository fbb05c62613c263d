using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260811000000_SmsBlocklistAndOtp")]
    public partial class SmsBlocklistAndOtp : Migration
    {
    }
}
