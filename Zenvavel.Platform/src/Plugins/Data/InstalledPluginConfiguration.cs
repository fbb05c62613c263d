/*
 * Maps installed-plugin records to the InstalledPlugins table, with required, length-capped
 * PluginId and Version columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Plugins.Domain;

namespace Zenvavel.Platform.Features.Plugins.Data;

internal sealed class InstalledPluginConfiguration : IEntityTypeConfiguration<InstalledPlugin>
{
    public void Configure(EntityTypeBuilder<InstalledPlugin> builder)
    {
        builder.ToTable("InstalledPlugins");
        builder.Property(plugin => plugin.PluginId).HasMaxLength(128).IsRequired();
        builder.Property(plugin => plugin.Version).HasMaxLength(32).IsRequired();
        // The unique index allows at most one row per PluginId, so the database rejects a second
        // install of the same plugin on save.
        builder.HasIndex(plugin => plugin.PluginId).IsUnique();
    }
}
