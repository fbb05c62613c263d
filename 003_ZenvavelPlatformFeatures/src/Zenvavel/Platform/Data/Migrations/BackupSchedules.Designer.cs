using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Zenvavel.Platform.Data;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations;

public partial class BackupSchedules : Migration { }
