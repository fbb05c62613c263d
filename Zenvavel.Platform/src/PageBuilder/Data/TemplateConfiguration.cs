/*
 * Maps templates to the Templates table. Kind is limited to 16 characters and has no conversion.
 * Only Name is indexed, and NodesJson is unbounded nvarchar(max).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.PageBuilder.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Data;

internal sealed class TemplateConfiguration : IEntityTypeConfiguration<Template>
{
    public void Configure(EntityTypeBuilder<Template> builder)
    {
        builder.ToTable("Templates");
        builder.Property(template => template.Name).HasMaxLength(200);
        builder.Property(template => template.Kind).HasMaxLength(16);
        builder.Property(template => template.NodesJson).HasColumnType("nvarchar(max)");
        builder.HasIndex(template => template.Name);
    }
}
