using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Platform.Data.Migrations;

partial class PlatformDbContextModelSnapshot
{
    /// <summary>
    /// Builds the current model: the target model of the migrations whose raw SQL names tables, so that
    /// ZenvavelMigrationsSqlGenerator finds those names in it and qualifies them with a configured schema.
    /// </summary>
    internal static void BuildCurrentModel(ModelBuilder modelBuilder) => new PlatformDbContextModelSnapshot().BuildModel(modelBuilder);
}
