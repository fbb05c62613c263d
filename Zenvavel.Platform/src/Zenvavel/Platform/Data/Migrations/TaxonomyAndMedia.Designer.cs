using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
#nullable disable
namespace Zenvavel.Platform.Data.Migrations
{
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260718202715_TaxonomyAndMedia")]
    public partial class TaxonomyAndMedia : Migration
    {
    }
}
