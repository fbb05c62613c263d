/*
 * Maps SmsCampaign to the SmsCampaigns table. It caps string column lengths, requires Name, stores
 * Mode, Status and Priority as integers, and adds indexes for listing campaigns by creation time,
 * either overall or within one status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Data;

// پیکربندی جدول SmsCampaigns. خلاصهٔ مخاطبان و ردشده‌ها
// (`AudienceSummary`, `RejectedSummary`) و
// `ParametersJson`/`Text` محل پارامترهای قالب و متن همگانی پیام‌اند.
internal sealed class SmsCampaignConfiguration : IEntityTypeConfiguration<SmsCampaign>
{
    public void Configure(EntityTypeBuilder<SmsCampaign> builder)
    {
        builder.ToTable("SmsCampaigns");

        builder.Property(campaign => campaign.Name).HasMaxLength(200).IsRequired();
        builder.Property(campaign => campaign.TemplateCode).HasMaxLength(128);
        builder.Property(campaign => campaign.ParametersJson).HasMaxLength(2000);
        builder.Property(campaign => campaign.Text).HasMaxLength(1000);
        builder.Property(campaign => campaign.AudienceSummary).HasMaxLength(500);
        builder.Property(campaign => campaign.RejectedSummary).HasMaxLength(2000);
        builder.Property(campaign => campaign.ErrorMessage).HasMaxLength(1000);
        // Enums are saved as their integer values, so renumbering existing members would change
        // the meaning of rows already stored.
        builder.Property(campaign => campaign.Mode).HasConversion<int>();
        builder.Property(campaign => campaign.Status).HasConversion<int>();
        builder.Property(campaign => campaign.Priority).HasConversion<int>();

        // The single-column index serves listing by creation time. The composite index serves
        // filtering by Status and then ordering by CreatedOnUtc.
        builder.HasIndex(campaign => campaign.CreatedOnUtc);
        builder.HasIndex(campaign => new { campaign.Status, campaign.CreatedOnUtc });
    }
}
