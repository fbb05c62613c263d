/*
 * Turns an SMS request into stored SmsMessage rows and hands them on for delivery. SendAsync and
 * SendNowAsync both go through PrepareAsync, which checks settings and then chains recipient
 * resolution, content resolution, optional suppression, send-time calculation and gateway lookup
 * into a SendPlan. A single rejected list is passed through these steps, so bad or suppressed
 * recipients are reported back rather than failing the request. Rows are saved before any job is
 * queued or the dispatcher is called, because both are given only the message Id. CancelAsync
 * changes only the stored status of rows that have not yet been sent.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Infrastructure.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

internal sealed partial class SmsService : ISmsService
{
	private PlatformDbContext dbContext;

	private ISettingsService settings;

	private ISmsTemplateRegistry templates;

	private SmsTemplateMappingService mappings;

	private ISmsRecipientDirectory recipients;

	private SmsBlocklistService blocklist;

	private ISmsDispatcher dispatcher;

	private IJobService jobs;

	private IClock clock;

	private ILogger<SmsService> logger;

	/// <summary>
	/// Web defaults give camelCase, case-insensitive JSON; these options are used only to serialize
	/// template parameters into ParametersJson.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

	public SmsService(PlatformDbContext dbContext, ISettingsService settings, ISmsTemplateRegistry templates, SmsTemplateMappingService mappings, ISmsRecipientDirectory recipients, SmsBlocklistService blocklist, ISmsDispatcher dispatcher, IJobService jobs, IClock clock, ILogger<SmsService> logger)
	{
		this.dbContext = dbContext;
		this.settings = settings;
		this.templates = templates;
		this.mappings = mappings;
		this.recipients = recipients;
		this.blocklist = blocklist;
		this.dispatcher = dispatcher;
		this.jobs = jobs;
		this.clock = clock;
		this.logger = logger;
	}

	/// <summary>
	/// Queues delivery in the background. Every message in a plan shares one send time, because
	/// ResolveSendAt runs once per plan, so the receipt's ScheduledForUtc is taken from the first
	/// message.
	/// </summary>
	public async Task<Result<SmsReceipt>> SendAsync(SmsSendRequest request, CancellationToken cancellationToken = default(CancellationToken))
	{
		ArgumentNullException.ThrowIfNull(request, "request");
		Result<SendPlan> result = await PrepareAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		if (result.IsFailure)
		{
			return Result.Failure<SmsReceipt>(result.Error);
		}
		SendPlan value = result.Value;
		// When every recipient was rejected or suppressed, the call still succeeds, and the
		// receipt carries only the rejections.
		if (value.Messages.Count == 0)
		{
			return Result.Success(new SmsReceipt
			{
				Rejected = value.Rejected
			});
		}
		dbContext.Set<SmsMessage>().AddRange(value.Messages);
		// All rows are saved in one call before any job is queued, so each queued Id points at a
		// row that already exists.
		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Enqueue logs queue errors instead of throwing, so a message can be listed as accepted
		// here even though it was saved but never queued.
		foreach (SmsMessage message in value.Messages)
		{
			Enqueue(message);
		}
		return Result.Success(new SmsReceipt
		{
			MessageIds = [.. value.Messages.Select((SmsMessage message) => message.Id)],
			Accepted = [.. value.Messages.Select((SmsMessage message) => message.Recipient)],
			Rejected = value.Rejected,
			ScheduledForUtc = value.Messages[0].ScheduledForUtc
		});
	}

	/// <summary>
	/// The default priority is High rather than Critical, so quiet hours can still delay this send.
	/// </summary>
	public async Task<Result<SmsReceipt>> SendToUserAsync(Guid userId, string templateCode, object? parameters = null, SmsPriority priority = SmsPriority.High, CancellationToken cancellationToken = default(CancellationToken))
	{
		return await SendAsync(new SmsSendRequest
		{
			UserId = userId,
			TemplateCode = templateCode,
			Parameters = SmsParameters.From(parameters),
			Priority = priority
		}, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async Task<Result<SmsSendOutcome>> SendNowAsync(SmsSendRequest request, CancellationToken cancellationToken = default(CancellationToken))
	{
		ArgumentNullException.ThrowIfNull(request, "request");
		// Clearing SendAtUtc drops any requested send time, so the plan is not delayed by an
		// explicit schedule.
		Result<SendPlan> planned = await PrepareAsync(request with
		{
			SendAtUtc = null
		}, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		if (planned.IsFailure)
		{
			return Result.Failure<SmsSendOutcome>(planned.Error);
		}
		SendPlan value = planned.Value;
		if (value.Messages.Count == 0)
		{
			// With no message to send, the first rejection's reason code and text become the
			// error; with no rejection either, NoRecipients is returned.
			return Result.Failure<SmsSendOutcome>((value.Rejected.Count > 0) ? new Error(value.Rejected[0].Reason, value.Rejected[0].Message) : SmsErrors.NoRecipients);
		}
		// Only the first planned message is saved and dispatched.
		SmsMessage message = value.Messages[0];
		dbContext.Set<SmsMessage>().Add(message);
		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		Result outcome = await dispatcher.DispatchAsync(message.Id, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// The read is untracked, so the status and provider id come from the database as the
		// dispatcher left them, not from the tracked instance.
		var snapshot = await dbContext.Set<SmsMessage>().AsNoTracking().Where((SmsMessage row) => row.Id == message.Id)
			.Select((SmsMessage row) => new
			{
				row.Status,
				row.ProviderMessageId
			})
			.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// A row that cannot be read back is reported with status Failed.
		SmsSendOutcome value2 = new SmsSendOutcome(message.Id, snapshot?.Status ?? SmsMessageStatus.Failed, snapshot?.ProviderMessageId);
		return outcome.IsSuccess ? Result.Success(value2) : Result.Failure<SmsSendOutcome>(outcome.Error);
	}

	/// <summary>
	/// Only Pending or Scheduled rows can be cancelled; a job already queued for the message is
	/// left alone here, and only the status changes.
	/// </summary>
	public async Task<Result> CancelAsync(Guid messageId, CancellationToken cancellationToken = default(CancellationToken))
	{
		SmsMessage message = await dbContext.Set<SmsMessage>().FirstOrDefaultAsync((SmsMessage row) => row.Id == messageId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		if (message == null)
		{
			return Result.Failure(SmsErrors.MessageMissing(messageId));
		}
		SmsMessageStatus status = message.Status;
		if (status != SmsMessageStatus.Pending && status != SmsMessageStatus.Scheduled)
		{
			return Result.Failure(new Error("sms.not_cancellable", "این پیامک ارسال شده است و دیگر قابل لغو نیست."));
		}
		message.Status = SmsMessageStatus.Canceled;
		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		return Result.Success();
	}

	/// <summary>
	/// Content errors are checked after recipients are resolved, so the request fails whenever
	/// content is bad, even if recipients were rejected too. An empty recipient list gives an empty
	/// but successful plan.
	/// </summary>
	private async Task<Result<SendPlan>> PrepareAsync(SmsSendRequest request, CancellationToken cancellationToken)
	{
		SmsSettings options = await settings.GetAsync<SmsSettings>().ConfigureAwait(continueOnCapturedContext: false);
		if (!options.IsEnabled)
		{
			return Result.Failure<SendPlan>(SmsErrors.Disabled);
		}
		List<SmsRejectedRecipient> rejected = new List<SmsRejectedRecipient>();
		List<SmsPhoneNumber> list = await ResolveRecipientsAsync(request, options, rejected, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		Result<SendContent> content = ResolveContent(request);
		if (content.IsFailure)
		{
			return Result.Failure<SendPlan>(content.Error);
		}
		if (list.Count == 0)
		{
			return Result.Success(new SendPlan(new List<SmsMessage>(), rejected));
		}
		if (!request.BypassSuppression)
		{
			list = await ApplySuppressionAsync(request, options, list, rejected, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		DateTimeOffset? sendAt = ResolveSendAt(request, options);
		List<SmsMessage> list2 = new List<SmsMessage>(list.Count);
		foreach (SmsPhoneNumber number in list)
		{
			// Stored fields are cut to column-sized limits; for example, a 1500-character preview
			// is saved as its first 1000 characters.
			SmsMessage item = new SmsMessage
			{
				Recipient = number.International,
				TemplateCode = content.Value.TemplateCode,
				ParametersJson = ((content.Value.Parameters.Count == 0) ? null : Truncate(JsonSerializer.Serialize(content.Value.Parameters, Json), 2000)),
				Text = ((content.Value.Preview == null) ? null : Truncate(content.Value.Preview, 1000)),
				Priority = request.Priority,
				Status = ((!sendAt.HasValue) ? SmsMessageStatus.Pending : SmsMessageStatus.Scheduled),
				ScheduledForUtc = sendAt,
				CreatedOnUtc = clock.UtcNow,
				UserId = request.UserId,
				CampaignId = request.CampaignId,
				RelatedType = Truncate(request.RelatedType, 64),
				RelatedId = Truncate(request.RelatedId, 64),
				DedupeKey = Truncate(request.DedupeKey, 128)
			};
			// An explicit ProviderConfigId wins. Otherwise the template's mapped gateway is looked
			// up again for each recipient.
			item.ProviderConfigId = request.ProviderConfigId ?? (await ResolvePreferredGatewayAsync(content.Value.TemplateCode, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
			list2.Add(item);
		}
		return Result.Success(new SendPlan(list2, rejected));
	}

	/// <summary>
	/// Explicit recipients take priority. The user's stored phone number is used only when none
	/// were given, and a user without a number is added to the rejections under that user's Id.
	/// </summary>
	private async Task<List<SmsPhoneNumber>> ResolveRecipientsAsync(SmsSendRequest request, SmsSettings options, List<SmsRejectedRecipient> rejected, CancellationToken cancellationToken)
	{
		List<string> candidates = new List<string>(request.Recipients);
		if (candidates.Count == 0 && request.UserId.HasValue)
		{
			Guid userId = request.UserId.Value;
			string? number = (await recipients.FindAsync(userId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))?.PhoneNumber;
			if (!string.IsNullOrEmpty(number))
			{
				candidates.Add(number);
			}
			else
			{
				rejected.Add(new SmsRejectedRecipient(userId.ToString(), "invalid_number", "این کاربر شمارهٔ موبایل ثبت\u200Cشده\u200Cای ندارد."));
			}
		}
		// Entries that cannot be normalized with the default country code come back in invalid,
		// and each one becomes a rejection instead of an error.
		IReadOnlyList<SmsPhoneNumber> read = SmsPhoneNumbers.NormalizeMany(candidates, out IReadOnlyList<string> invalid, options.DefaultCountryCode);
		foreach (string item in invalid)
		{
			rejected.Add(new SmsRejectedRecipient(item, "invalid_number", "شمارهٔ موبایل معتبر نیست."));
		}
		return read.ToList();
	}

	/// <summary>
	/// A template code wins over free text. Free text is trimmed and sent with no parameters; a
	/// blank code with blank text fails with NoContent.
	/// </summary>
	private Result<SendContent> ResolveContent(SmsSendRequest request)
	{
		if (string.IsNullOrWhiteSpace(request.TemplateCode))
		{
			if (!string.IsNullOrWhiteSpace(request.Text))
			{
				return Result.Success(new SendContent(null, Array.Empty<SmsParameterValue>(), request.Text.Trim()));
			}
			return Result.Failure<SendContent>(SmsErrors.NoContent);
		}
		SmsTemplateDescriptor smsTemplateDescriptor = templates.Find(request.TemplateCode);
		if (smsTemplateDescriptor == null)
		{
			return Result.Failure<SendContent>(SmsErrors.TemplateUnknown(request.TemplateCode));
		}
		IReadOnlyList<SmsParameterValue> parameters = SmsParameters.Order(request.Parameters, smsTemplateDescriptor);
		// A required parameter counts as missing when no supplied value matches its name, ignoring
		// case, or when the matching value is empty; the error lists those parameters by label.
		List<string> list = (from declared in smsTemplateDescriptor.Parameters.Where((SmsTemplateParameter declared) => declared.Required)
			where string.IsNullOrEmpty(parameters.FirstOrDefault((SmsParameterValue value) => string.Equals(value.Name, declared.Name, StringComparison.OrdinalIgnoreCase))?.Text)
			select declared.Label).ToList();
		if (list.Count > 0)
		{
			return Result.Failure<SendContent>(new Error("sms.parameters_missing", "این پارامترها لازم\u200Cاند: " + string.Join("، ", list)));
		}
		return Result.Success(new SendContent(smsTemplateDescriptor.Code, parameters, RenderPreview(smsTemplateDescriptor.SampleText, parameters)));
	}

	/// <summary>
	/// Placeholder names are matched exactly, including case, and any placeholder without a value
	/// stays in the text; for example, "Code {code}" with code=1234 becomes "Code 1234".
	/// </summary>
	private static string? RenderPreview(string? sample, IReadOnlyList<SmsParameterValue> parameters)
	{
		if (string.IsNullOrWhiteSpace(sample))
		{
			return null;
		}
		StringBuilder stringBuilder = new StringBuilder(sample);
		foreach (SmsParameterValue parameter in parameters)
		{
			stringBuilder.Replace("{" + parameter.Name + "}", parameter.Text);
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Returns null for an immediate send. An explicit time at or before now is sent at once.
	/// Critical priority, or quiet hours being turned off, skips the deferral.
	/// </summary>
	private DateTimeOffset? ResolveSendAt(SmsSendRequest request, SmsSettings options)
	{
		DateTimeOffset dateTimeOffset;
		if (request.SendAtUtc.HasValue)
		{
			dateTimeOffset = request.SendAtUtc.Value;
			if (!(dateTimeOffset <= clock.UtcNow))
			{
				return dateTimeOffset;
			}
			return null;
		}
		if (request.Priority == SmsPriority.Critical || !options.QuietHoursEnabled)
		{
			return null;
		}
		// Quiet hours are judged in the server's local time zone.
		dateTimeOffset = clock.UtcNow.ToLocalTime();
		if (!options.IsQuietAt(TimeOnly.FromDateTime(dateTimeOffset.DateTime)))
		{
			return null;
		}
		// QuietHoursEnd is treated as a whole hour. With an end of 7 and a local time of 23:30,
		// 07:00 today is already past, so the send moves to 07:00 tomorrow; at 02:00 it stays at
		// 07:00 today.
		TimeOnly timeOnly = new TimeOnly(options.QuietHoursEnd, 0);
		DateTime dateTime = dateTimeOffset.Date.Add(timeOnly.ToTimeSpan());
		if (dateTime <= dateTimeOffset.DateTime)
		{
			dateTime = dateTime.AddDays(1.0);
		}
		return new DateTimeOffset(dateTime, dateTimeOffset.Offset).ToUniversalTime();
	}

	private async Task<Guid?> ResolvePreferredGatewayAsync(string? templateCode, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(templateCode))
		{
			return null;
		}
		return await mappings.FindPreferredGatewayAsync(templateCode, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// The queue name comes from the message priority. Scheduled messages are delayed until their
	/// time, and a queue failure is only logged, so the saved row is kept.
	/// </summary>
	private void Enqueue(SmsMessage message)
	{
		string obj = SmsPriorities.ToQueue(message.Priority);
		SendSmsJobArgs args = new SendSmsJobArgs(message.Id);
		try
		{
			DateTimeOffset value;
			if (message.ScheduledForUtc.HasValue)
			{
				value = message.ScheduledForUtc.Value;
				jobs.ScheduleAt<SendSmsJob, SendSmsJobArgs>(args, value, obj);
			}
			else
			{
				jobs.Enqueue<SendSmsJob, SendSmsJobArgs>(args, obj);
			}
		}
		catch (Exception exception)
		{
			logger.LogError(exception, "SMS {MessageId} was recorded but could not be queued.", message.Id);
		}
	}

	/// <summary>
	/// Null stays null. The length is counted in UTF-16 code units, so the cut can fall inside a
	/// surrogate pair.
	/// </summary>
	private static string? Truncate(string? value, int length)
	{
		if (value != null)
		{
			if (value.Length <= length)
			{
				return value;
			}
			return value.Substring(0, length);
		}
		return null;
	}

	/// <summary>
	/// Holds the messages ready to save, along with the recipients rejected while the plan was
	/// built.
	/// </summary>
	private sealed record SendPlan(List<SmsMessage> Messages, List<SmsRejectedRecipient> Rejected);

	private sealed record SendContent(string? TemplateCode, IReadOnlyList<SmsParameterValue> Parameters, string? Preview);
}
