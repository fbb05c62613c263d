/*
 * Maps redirect rules to the RedirectRules table, making both paths required with a 400-character
 * cap, and puts a unique index on FromPath so the database holds at most one rule per source path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Zenvavel.Platform.Content.Domain;

namespace Zenvavel.Platform.Content.Data;

internal sealed class RedirectRuleConfiguration : IEntityTypeConfiguration<RedirectRule>
{
    public void Configure(EntityTypeBuilder<RedirectRule> builder)
    {
        builder.ToTable("RedirectRules");

        builder.Property(rule => rule.FromPath).HasMaxLength(400).IsRequired();
        builder.Property(rule => rule.ToPath).HasMaxLength(400).IsRequired();

        builder.HasIndex(rule => rule.FromPath).IsUnique();
    }
}
