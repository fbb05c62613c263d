/*
 * Maps layout parts to the LayoutParts table. Kind is stored as its string form, up to 16
 * characters. The composite index leads with Kind and then Name, which serves lookups filtered by
 * kind.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Features.PageBuilder.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Data;

internal sealed class LayoutPartConfiguration : IEntityTypeConfiguration<LayoutPart>
{
    public void Configure(EntityTypeBuilder<LayoutPart> builder)
    {
        builder.ToTable("LayoutParts");
        builder.Property(part => part.Name).HasMaxLength(200);
        builder.Property(part => part.Kind).HasMaxLength(16).HasConversion<string>();
        builder.Property(part => part.NodesJson).HasColumnType("nvarchar(max)");
        builder.HasIndex(part => new { part.Kind, part.Name });
    }
}
