/*
 * Maps blocks to the Blocks table. Name is limited to 200 characters and indexed, and NodesJson is
 * stored as unbounded nvarchar(max).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.PageBuilder.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Data;

internal sealed class BlockConfiguration : IEntityTypeConfiguration<Block>
{
    public void Configure(EntityTypeBuilder<Block> builder)
    {
        builder.ToTable("Blocks");
        builder.Property(block => block.Name).HasMaxLength(200);
        builder.Property(block => block.NodesJson).HasColumnType("nvarchar(max)");
        builder.HasIndex(block => block.Name);
    }
}
