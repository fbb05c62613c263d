using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Zenvavel.Platform.Content.Domain;

namespace Zenvavel.Platform.Content.Data;

internal sealed class ContentRouteConfiguration : IEntityTypeConfiguration<ContentRoute>
{
    public void Configure(EntityTypeBuilder<ContentRoute> builder)
    {
        builder.ToTable("ContentRoutes");

        // Lengths cap the stored values; a slug over 400 characters after encoding can't be saved.
        builder.Property(route => route.Culture).HasMaxLength(16).IsRequired();
        // Encoding grows multibyte text (each byte becomes %XX), so the 400 limit counts the
        // encoded form.
        builder.Property(route => route.Slug).HasMaxLength(400).IsRequired();
        builder.Property(route => route.EntityType).HasMaxLength(64).IsRequired();

        // Unique among the active: a superseded (inactive) row keeps the slug but can't clash.
        builder.HasIndex(route => new { route.Culture, route.Slug })
            .IsUnique()
            .HasFilter("[IsActive] = 1");

        // Backs the per-entity re-project (drop then recreate an entity's active rows).
        builder.HasIndex(route => new { route.EntityType, route.EntityId });
    }
}
