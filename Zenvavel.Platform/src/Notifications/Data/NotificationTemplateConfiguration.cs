/*
 * Maps notification templates to the NotificationTemplates table through EF Core, capping key,
 * culture and subject lengths, requiring all four text columns, and allowing only one row per key
 * and culture pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Notifications.Domain;

namespace Zenvavel.Platform.Features.Notifications.Data;

internal sealed class NotificationTemplateConfiguration : IEntityTypeConfiguration<NotificationTemplate>
{
    public void Configure(EntityTypeBuilder<NotificationTemplate> builder)
    {
        builder.ToTable("NotificationTemplates");

        builder.Property(template => template.Key).HasMaxLength(128).IsRequired();
        builder.Property(template => template.Culture).HasMaxLength(16).IsRequired();
        builder.Property(template => template.Subject).HasMaxLength(512).IsRequired();
        builder.Property(template => template.Body).IsRequired();

        // Because this index is unique, a lookup by exact key and culture matches at most one row,
        // and saving a second template with the same pair fails in the database.
        builder.HasIndex(template => new { template.Key, template.Culture }).IsUnique();
    }
}
