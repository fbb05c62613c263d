/*
 * Maps Setting rows to the Settings table under a composite key of SiteId and Key, so each site
 * can hold at most one row per key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Settings.Domain;

namespace Zenvavel.Platform.Features.Settings.Data;

internal sealed class SettingConfiguration : IEntityTypeConfiguration<Setting>
{
	public void Configure(EntityTypeBuilder<Setting> builder)
	{
		builder.ToTable("Settings");
		// SiteId is a shadow property: it exists in the model and table but not on the Setting
		// class.
		builder.Property<int>("SiteId");
		builder.HasKey("SiteId", nameof(Setting.Key));
		builder.Property(setting => setting.Key).HasMaxLength(256);
		builder.Property(setting => setting.Owner).HasMaxLength(128).IsRequired();
		builder.Property(setting => setting.Payload).IsRequired();
	}
}
