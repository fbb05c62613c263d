/*
 * Maps FormUpload to the FormUploads table and makes the field, file, content type and storage
 * names required. Uploads are indexed by storage name, by form and claiming submission, and by age
 * among unclaimed rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Forms.Domain;

namespace Zenvavel.Platform.Features.Forms.Data;

internal sealed class FormUploadConfiguration
    : IEntityTypeConfiguration<FormUpload>
{
  public void Configure(EntityTypeBuilder<FormUpload> builder)
  {
    builder.ToTable("FormUploads");
    builder.Property(upload => upload.FieldName)
        .HasMaxLength(64)
        .IsRequired();
    builder.Property(upload => upload.FileName)
        .HasMaxLength(260)
        .IsRequired();
    builder.Property(upload => upload.ContentType)
        .HasMaxLength(128)
        .IsRequired();
    builder.Property(upload => upload.StorageName)
        .HasMaxLength(128)
        .IsRequired();
    builder.Property(upload => upload.IpHash).HasMaxLength(64);
    // Unique, so an insert whose storage name is already used fails.
    builder.HasIndex(upload => upload.StorageName).IsUnique();
    // The filtered index holds only uploads no submission has claimed yet, which keeps it small
    // for age-based queries over unclaimed uploads.
    builder.HasIndex(upload => upload.CreatedOnUtc)
        .HasFilter("[ClaimedBySubmissionId] IS NULL");
    builder.HasIndex(upload => new
    {
      upload.FormDefinitionId,
      upload.ClaimedBySubmissionId
    });
  }
}
