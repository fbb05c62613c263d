/*
 * Maps FormSubmission to the FormSubmissions table, leaving the payload unbounded and capping the
 * hash, user agent and source URL lengths.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.Forms.Domain;

namespace Zenvavel.Platform.Features.Forms.Data;

internal sealed class FormSubmissionConfiguration
    : IEntityTypeConfiguration<FormSubmission>
{
  public void Configure(EntityTypeBuilder<FormSubmission> builder)
  {
    builder.ToTable("FormSubmissions");
    builder.Property(submission => submission.PayloadJson).HasColumnType("nvarchar(max)");
    builder.Property(submission => submission.IpHash).HasMaxLength(64);
    builder.Property(submission => submission.UserAgent).HasMaxLength(512);
    builder.Property(submission => submission.SourceUrl).HasMaxLength(2048);
    // Composite index for listing one form's submissions ordered or filtered by creation time.
    builder.HasIndex(submission => new { submission.FormDefinitionId, submission.CreatedOnUtc });
  }
}
