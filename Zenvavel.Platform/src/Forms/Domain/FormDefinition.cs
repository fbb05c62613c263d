/*
 * Defines three form entities. A form definition holds its field list as JSON, submit and success
 * settings, and audit and soft-delete fields. An upload records one file sent for a form field and
 * may later be claimed by a submission. A submission keeps the posted payload as JSON with request
 * metadata. Uploads and submissions refer to their form only through FormDefinitionId.
 */
using System;
using System.Collections.Generic;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Forms.Domain;

[AuditedEntity]
public sealed class FormDefinition : Entity, IAuditable, ISoftDelete, ISiteScoped
{
  public required string Name { get; set; }

  /// <summary>
  /// Defaults to an empty JSON array, so a new form starts with no fields.
  /// </summary>
  public string FieldsJson { get; set; } = "[]";

  public string SubmitLabel { get; set; } = "ارسال";

  public string SuccessMessage { get; set; } =
      "پیام شما با موفقیت ثبت شد.";

  /// <summary>
  /// Holds the enum's default value unless set, and is stored by member name.
  /// </summary>
  public FormSuccessAction SuccessAction { get; set; }

  public string? SuccessRedirectUrl { get; set; }

  public string? NotifyEmail { get; set; }

  public bool IsEnabled { get; set; } = true;

  public int? RetentionDays { get; set; }

  public DateTimeOffset CreatedOnUtc { get; set; }

  public Guid? CreatedById { get; set; }

  public DateTimeOffset? ModifiedOnUtc { get; set; }

  public Guid? ModifiedById { get; set; }

  public bool IsDeleted { get; set; }

  public DateTimeOffset? DeletedOnUtc { get; set; }

  public ICollection<FormSubmission> Submissions { get; set; } = [];
}

public sealed class FormUpload : Entity, ISiteScoped
{
  public Guid FormDefinitionId { get; set; }

  public required string FieldName { get; set; }

  public required string FileName { get; set; }

  public required string ContentType { get; set; }

  /// <summary>
  /// Size in bytes as reported for the uploaded file.
  /// </summary>
  public long Length { get; set; }

  public required string StorageName { get; set; }

  public DateTimeOffset CreatedOnUtc { get; set; }

  public string? IpHash { get; set; }

  /// <summary>
  /// Null while the upload is unclaimed; only such rows appear in the filtered CreatedOnUtc index.
  /// </summary>
  public Guid? ClaimedBySubmissionId { get; set; }
}

public sealed class FormSubmission : Entity, ISiteScoped
{
  public Guid FormDefinitionId { get; set; }

  public required string PayloadJson { get; set; }

  public DateTimeOffset CreatedOnUtc { get; set; }

  public string? IpHash { get; set; }

  public string? UserAgent { get; set; }

  public string? SourceUrl { get; set; }
}
