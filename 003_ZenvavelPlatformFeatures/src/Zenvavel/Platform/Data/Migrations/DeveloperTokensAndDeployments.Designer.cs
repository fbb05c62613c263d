#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class DeveloperTokensAndDeployments : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
