using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenvavel.Platform.Data.Migrations
{
    public partial class FormUploads : Migration
    {
    }
}
