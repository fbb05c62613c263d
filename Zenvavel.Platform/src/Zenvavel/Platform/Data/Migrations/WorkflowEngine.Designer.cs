using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations;

[DbContext(typeof(PlatformDbContext))]
[Migration("20260814135356_WorkflowEngine")]
public partial class WorkflowEngine : Migration
{
}
