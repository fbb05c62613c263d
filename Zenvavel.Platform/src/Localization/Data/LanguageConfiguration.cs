/*
 * Maps Language to the Languages table, with length limits and required columns for its code and
 * both names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Localization.Domain;

namespace Zenvavel.Platform.Features.Localization.Data;

internal sealed class LanguageConfiguration : IEntityTypeConfiguration<Language>
{
    public void Configure(EntityTypeBuilder<Language> builder)
    {
        builder.ToTable("Languages");

        builder.Property(language => language.Code).HasMaxLength(16).IsRequired();
        builder.Property(language => language.Name).HasMaxLength(64).IsRequired();
        builder.Property(language => language.NativeName).HasMaxLength(64).IsRequired();

        // Two languages cannot share a code: the database rejects an insert or update that would
        // duplicate one.
        builder.HasIndex(language => language.Code).IsUnique();
    }
}
