/*
 * Maps FormDefinition to the Forms table and puts length caps on its text columns. It stores the
 * success action as text and links submissions so that deleting a form row also deletes its
 * submission rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Forms.Domain;

namespace Zenvavel.Platform.Features.Forms.Data;

internal sealed class FormDefinitionConfiguration
    : IEntityTypeConfiguration<FormDefinition>
{
  public void Configure(EntityTypeBuilder<FormDefinition> builder)
  {
    builder.ToTable("Forms");
    builder.Property(form => form.Name).HasMaxLength(200).IsRequired();
    builder.Property(form => form.SubmitLabel).HasMaxLength(100);
    builder.Property(form => form.SuccessMessage).HasMaxLength(1000);
    builder.Property(form => form.SuccessRedirectUrl).HasMaxLength(2048);
    builder.Property(form => form.NotifyEmail).HasMaxLength(256);
    builder.Property(form => form.FieldsJson).HasColumnType("nvarchar(max)");
    // Enum member names are stored, not numbers, so a member's name must fit in 16 characters, and
    // renaming a member leaves existing rows unreadable.
    builder.Property(form => form.SuccessAction).HasConversion<string>().HasMaxLength(16);
    builder.HasIndex(form => form.Name);

    // WithOne has no navigation back to the form, so a submission carries only the
    // FormDefinitionId key.
    builder.HasMany(form => form.Submissions).WithOne()
        .HasForeignKey(submission => submission.FormDefinitionId)
        .OnDelete(DeleteBehavior.Cascade);
  }
}
