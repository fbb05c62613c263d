using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    [DbContext(typeof(PlatformDbContext))]
    [Migration("20260808162636_AuthenticatorTotp")]
    public partial class AuthenticatorTotp : Migration
    {
    }
}
