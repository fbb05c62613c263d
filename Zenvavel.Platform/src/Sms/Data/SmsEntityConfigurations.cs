/*
 * Maps the SMS gateway and template-mapping entities to their tables with Entity Framework Core,
 * setting table names, column lengths, required columns, column types and indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Data;

/// <summary>Column shape of <see cref="SmsProviderConfig" />.</summary>
internal sealed class SmsProviderConfigConfiguration : IEntityTypeConfiguration<SmsProviderConfig>
{
    public void Configure(EntityTypeBuilder<SmsProviderConfig> builder)
    {
        builder.ToTable("SmsProviders");
        builder.Property(config => config.Name).HasMaxLength(128).IsRequired();
        builder.Property(config => config.ProviderId).HasMaxLength(64).IsRequired();

        // The settings JSON has no length cap, and the column type name is specific to SQL Server.
        builder.Property(config => config.SettingsJson).HasColumnType("nvarchar(max)");
        builder.Property(config => config.LastTestError).HasMaxLength(1000);
        // Precision 18 with scale 2 allows up to 16 digits before the decimal point and 2 after
        // it.
        builder.Property(config => config.LastCredit).HasPrecision(18, 2);

        // The index leads with IsEnabled and then Priority, which suits filtering enabled gateways
        // and ordering them by priority.
        builder.HasIndex(config => new { config.IsEnabled, config.Priority });
    }
}

/// <summary>Column shape of <see cref="SmsTemplateMapping" />.</summary>
internal sealed class SmsTemplateMappingConfiguration : IEntityTypeConfiguration<SmsTemplateMapping>
{
    public void Configure(EntityTypeBuilder<SmsTemplateMapping> builder)
    {
        builder.ToTable("SmsTemplateMappings");
        builder.Property(mapping => mapping.TemplateCode).HasMaxLength(128).IsRequired();
        builder.Property(mapping => mapping.ProviderTemplateId).HasMaxLength(128).IsRequired();
        builder.Property(mapping => mapping.SampleText).HasMaxLength(1000);
        builder.Property(mapping => mapping.Note).HasMaxLength(500);

        // Each template can be mapped to a gateway only once, so saving a second mapping for the
        // same pair fails.
        builder.HasIndex(mapping => new { mapping.TemplateCode, mapping.ProviderConfigId }).IsUnique();
        builder.HasIndex(mapping => new { mapping.TemplateCode, mapping.IsEnabled });
    }
}
