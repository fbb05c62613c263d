#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Data.Migrations
{
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260828000000_DeveloperTokensAndDeployments")]
    public partial class DeveloperTokensAndDeployments : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
