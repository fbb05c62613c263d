using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Data;

// پیکربندی جدول فهرست شماره‌های مسدود: شماره یکتا است، منبع و یادداشت برای
// ممیزی ثبت می‌شوند و علت در ستون عدد صحیح نگه داری می‌شود.
internal sealed class SmsBlockedNumberConfiguration : IEntityTypeConfiguration<SmsBlockedNumber>
{
    public void Configure(EntityTypeBuilder<SmsBlockedNumber> builder)
    {
        builder.ToTable("SmsBlockedNumbers");

        builder.Property(blocked => blocked.Recipient).HasMaxLength(24).IsRequired();
        builder.Property(blocked => blocked.Source).HasMaxLength(32).IsRequired();
        builder.Property(blocked => blocked.Note).HasMaxLength(500);
        // The reason is stored as its integer value, so existing enum members must keep their
        // numbers.
        builder.Property(blocked => blocked.Reason).HasConversion<int>();
        // The unique index makes the database reject a second row for the same number, even if two
        // adds race past any check done before saving.
        builder.HasIndex(blocked => blocked.Recipient).IsUnique();
    }
}
