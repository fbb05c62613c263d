using System.Globalization;
using System.Text.Json;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Sms.Workflow;

/// <summary>Carries out an <c>sms.send</c> effect queued by <see cref="SendSmsActivity"/>.</summary>
internal sealed class SendSmsEffectHandler(ISmsService sms) : IWorkflowDeferredEffectHandler
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Must equal the activity name registered by <see cref="SmsWorkflowActivityProvider"/>.</summary>
    public string Kind => SendSmsActivity.EffectKind;

    public async Task<Result> HandleAsync(WorkflowDeferredEffect effect, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(effect);
        var payload = JsonSerializer.Deserialize<SendSmsEffectPayload>(effect.PayloadJson, Json);
        // A JSON null payload deserializes to null and fails the effect here.
        if (payload is null)
        {
            return Result.Failure(new Error("workflow.sms_payload_invalid", "محتوای پیامک ورک‌فلو معتبر نیست."));
        }

        // The effect's idempotency key makes a retried effect the same send.
        var sent = await sms.SendAsync(ToRequest(payload) with { DedupeKey = effect.IdempotencyKey }, cancellationToken)
            .ConfigureAwait(false);
        if (sent.IsFailure)
        {
            return Result.Failure(sent.Error);
        }

        // Zero message ids is a rejection even when the call succeeded, the same rule as the
        // inline path.
        return sent.Value.MessageIds.Count == 0
            ? Result.Failure(new Error("workflow.sms_rejected", "پیامک برای این شماره پذیرفته نشد."))
            : Result.Success();
    }

    /// <summary>
    /// RelatedId uses the "D" format, the hyphenated 36-character form.
    /// </summary>
    internal static SmsSendRequest ToRequest(SendSmsEffectPayload payload) => new()
    {
        Recipients = [payload.Recipient],
        TemplateCode = payload.TemplateCode,
        Parameters = payload.Parameters,
        Culture = payload.Culture,
        RelatedType = "workflow",
        RelatedId = payload.InstanceId.ToString("D", CultureInfo.InvariantCulture),
    };
}
