using Zenvavel.Framework.Core.Sms;
namespace Zenvavel.Platform.Features.Sms.Models;
/// <summary>
/// Filter for one page of sent-message history. Every filter is optional and null means it is not
/// applied. Page is 1-based by default and nothing here checks its range, so callers must deal with
/// zero or negative values.
/// </summary>
public sealed record SmsHistoryQuery(int Page = 1, SmsMessageStatus? Status = null, string? Search = null, string? TemplateCode = null, Guid? ProviderConfigId = null, DateTimeOffset? FromUtc = null, DateTimeOffset? ToUtc = null);
public sealed record SmsHistoryListItem { public required Guid Id { get; init; } public required DateTimeOffset CreatedOnUtc { get; init; } public required string Recipient { get; init; } public string? TemplateCode { get; init; } public string? Text { get; init; } public required SmsMessageStatus Status { get; init; } public required SmsPriority Priority { get; init; } public required SmsDeliveryState DeliveryState { get; init; } public Guid? ProviderConfigId { get; init; } public string? ProviderMessageId { get; init; } public decimal? Cost { get; init; } public DateTimeOffset? ScheduledForUtc { get; init; } public DateTimeOffset? SentOnUtc { get; init; } public DateTimeOffset? DeliveredOnUtc { get; init; } public int Attempts { get; init; } public string? ErrorMessage { get; init; } }
/// <summary>
/// Detail view for one message. It wraps the list row in Summary instead of copying its fields.
/// CanCancel is true only while Summary.Status is Pending or Scheduled (what SmsService.CancelAsync accepts), and it is recomputed on
/// every read.
/// </summary>
public sealed record SmsMessageDetail { public required SmsHistoryListItem Summary { get; init; } public required string GatewayName { get; init; } public string? ProviderTemplateId { get; init; } public string? BatchId { get; init; } public string? ErrorCode { get; init; } public string? DeliveryDetail { get; init; } public Guid? UserId { get; init; } public string? UserDisplayName { get; init; } public string? RelatedType { get; init; } public string? RelatedId { get; init; } public string? DedupeKey { get; init; } public required IReadOnlyList<SmsParameterValue> Parameters { get; init; } public SmsTemplateDescriptor? Descriptor { get; init; } public bool CanCancel => Summary.Status is SmsMessageStatus.Pending or SmsMessageStatus.Scheduled; }
