/*
 * Maps TranslationValue to the TranslationValues table and ties each row to its TranslationString.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Localization.Domain;

namespace Zenvavel.Platform.Features.Localization.Data;

internal sealed class TranslationValueConfiguration : IEntityTypeConfiguration<TranslationValue>
{
    public void Configure(EntityTypeBuilder<TranslationValue> builder)
    {
        builder.ToTable("TranslationValues");

        builder.Property(item => item.Culture).HasMaxLength(16).IsRequired();
        builder.Property(item => item.Value).HasMaxLength(4000).IsRequired();

        builder.HasOne(item => item.TranslationString)
            .WithMany(item => item.Values)
            .HasForeignKey(item => item.TranslationStringId)
            .OnDelete(DeleteBehavior.Cascade);

        // Each string can have at most one value per culture, so a second value for the same pair
        // fails on save.
        builder.HasIndex(item => new { item.TranslationStringId, item.Culture }).IsUnique();
        builder.HasIndex(item => item.Culture);
    }
}
