/*
 * Maps SmsMessage to the SmsMessages table. It bounds string columns, fixes Cost to two decimal
 * places and stores Status, Priority and DeliveryState as integers. It also defines indexes for
 * lookups by time, status, recipient, campaign, dedupe key and related entity. Several indexes are
 * filtered so that rows without the keyed value stay out of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Data;

// پیکربندی جدول SmsMessages: فیلدهای پاسخ فراهم‌کننده (شناسهٔ پیام و دسته‌ای،
// کد خطا، وضعیت تحویل و زمان‌بندی) و اندیس‌های استعلامی گزارش و پویش در همین
// محل نگه داشته می‌شوند تا قرارداد ذخیره‌سازی تنها یک جا بازبینی شود.
internal sealed class SmsMessageConfiguration : IEntityTypeConfiguration<SmsMessage>
{
    public void Configure(EntityTypeBuilder<SmsMessage> builder)
    {
        builder.ToTable("SmsMessages");

        // The 24-character cap matches the Recipient column of the blocklist table, so any number
        // that fits one column fits the other.
        builder.Property(message => message.Recipient).HasMaxLength(24).IsRequired();
        builder.Property(message => message.TemplateCode).HasMaxLength(128);
        builder.Property(message => message.ProviderTemplateId).HasMaxLength(128);
        builder.Property(message => message.ProviderId).HasMaxLength(64);
        builder.Property(message => message.ProviderMessageId).HasMaxLength(128);
        builder.Property(message => message.BatchId).HasMaxLength(128);
        builder.Property(message => message.ErrorCode).HasMaxLength(64);
        builder.Property(message => message.ErrorMessage).HasMaxLength(1000);
        builder.Property(message => message.DeliveryDetail).HasMaxLength(256);
        builder.Property(message => message.RelatedType).HasMaxLength(64);
        builder.Property(message => message.RelatedId).HasMaxLength(64);
        builder.Property(message => message.DedupeKey).HasMaxLength(128);
        // A precision of 18 with a scale of 2 allows up to 16 integer digits and two fractional
        // digits.
        builder.Property(message => message.Cost).HasPrecision(18, 2);
        builder.Property(message => message.Text).HasMaxLength(1000);
        builder.Property(message => message.ParametersJson).HasMaxLength(2000);
        // Enum columns hold integers. The filtered index below compares Status with the literal 3,
        // so that filter text must be kept in step with the stored value if the enum's numbering
        // changes.
        builder.Property(message => message.Status).HasConversion<int>();
        builder.Property(message => message.Priority).HasConversion<int>();
        builder.Property(message => message.DeliveryState).HasConversion<int>();

        builder.HasIndex(message => message.CreatedOnUtc);
        builder.HasIndex(message => new { message.Status, message.CreatedOnUtc });
        // Supports reading one recipient's messages in order of creation time.
        builder.HasIndex(message => new { message.Recipient, message.CreatedOnUtc });

        // استعلام گزارش وضعیت تحویل فقط پیام‌های ارسال‌شده با
        // شناسهٔ فراهم‌کننده را مرور می‌کند.
        builder.HasIndex(message => new { message.SentOnUtc })
            .HasFilter("[Status] = 3 AND [ProviderMessageId] IS NOT NULL")
            .HasDatabaseName("IX_SmsMessages_AwaitingDelivery");

        // Rows with a null CampaignId are left out of this index. The bracketed column names in
        // this filter and the ones below are SQL Server-style identifiers, so the filter strings
        // depend on the database provider.
        builder.HasIndex(message => new { message.CampaignId, message.Status }).HasFilter("[CampaignId] IS NOT NULL");
        // Pairing DedupeKey with CreatedOnUtc lets a lookup for an existing key also be limited to
        // a time range.
        builder.HasIndex(message => new { message.DedupeKey, message.CreatedOnUtc }).HasFilter("[DedupeKey] IS NOT NULL");
        // Rows without a RelatedType are left out, so the index covers only messages that are
        // linked to another record.
        builder.HasIndex(message => new { message.RelatedType, message.RelatedId }).HasFilter("[RelatedType] IS NOT NULL");
    }
}
