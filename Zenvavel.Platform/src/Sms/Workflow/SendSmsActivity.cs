using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Platform.Features.Sms.Workflow;

/// <summary>The settings of a <see cref="SendSmsActivity"/> step.</summary>
public sealed class SendSmsSettings
{
    [Display(Name = "الگوی پیامک"), Required, StringLength(128)]
    [WorkflowField(WorkflowFieldKind.Identifier, Order = 10)]
    public string TemplateCode { get; set; } = string.Empty;

    [Display(Name = "گیرنده"), Required, StringLength(256)]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 20, Help = "مثلاً {{form.mobile}}")]
    public string Recipient { get; set; } = "{{form.mobile}}";

    [Display(Name = "پارامترها"), StringLength(2000)]
    [WorkflowField(WorkflowFieldKind.Multiline, Order = 30, Rows = 3,
        Help = "هر سطر «نام=مقدار»؛ نام‌ها همان پارامترهای الگو هستند.")]
    public string? Parameters { get; set; }

    [Display(Name = "توقف اجرا در صورت خطا")]
    [WorkflowField(WorkflowFieldKind.Boolean, Order = 40, Help = "خاموش: اجرا از خروجی «ناموفق» ادامه می\u200Cیابد.")]
    public bool FailRun { get; set; }
}

/// <summary>The payload of an <c>sms.send</c> effect: what <see cref="SendSmsActivity"/> sends.</summary>
internal sealed record SendSmsEffectPayload(
    string TemplateCode,
    string Recipient,
    IReadOnlyList<SmsParameterValue> Parameters,
    string? Culture,
    Guid InstanceId);

/// <summary>
/// Sends a template SMS to one recipient. Like the email step, a run that supports deferred
/// effects queues the send to happen once the run is committed; otherwise it sends inline.
/// </summary>
public sealed class SendSmsActivity(ISmsService sms) : WorkflowActivity<SendSmsSettings>
{
    /// <summary>
    /// Must match the second port declared in SmsWorkflowActivityProvider; Refuse returns it when
    /// FailRun is off.
    /// </summary>
    public const string FailedPort = "failed";

    /// <summary>Matches <see cref="SendSmsEffectHandler.Kind"/>.</summary>
    internal const string EffectKind = "sms.send";

    /// <summary>
    /// Order matters: the recipient is checked before the test-run exit, so a test run still
    /// reports a bad number, and parameters are parsed only for real sends.
    /// </summary>
    protected override async ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        SendSmsSettings settings,
        CancellationToken cancellationToken)
    {
        var recipient = WorkflowExpression.Value(settings.Recipient, context.Variables)?.Trim();
        // TryNormalize only validates here; its result is discarded, so the trimmed text is what
        // gets queued or sent.
        if (string.IsNullOrWhiteSpace(recipient) || !SmsPhoneNumbers.TryNormalize(recipient, out _))
        {
            return Refuse(context, settings, "شماره همراه گیرنده در دسترس یا معتبر نیست.");
        }

        if (context.IsTestRun)
        {
            context.Journal.Write("sms.simulated", "اجرای آزمایشی: پیامکی ارسال نشد.");
            return WorkflowStepResult.Continue("out");
        }

        var parameters = WorkflowActivityParameters.Parse(settings.Parameters, context.Variables)
            .Select(pair => new SmsParameterValue(pair.Key, pair.Value))
            .ToList();

        // Queuing reports success at once; a later send failure surfaces from SendSmsEffectHandler
        // and never reaches the failed port or smsError.
        if (context.SupportsDeferredEffects)
        {
            context.DeferEffect(EffectKind, new SendSmsEffectPayload(
                settings.TemplateCode, recipient, parameters, context.Run.Culture, context.Run.InstanceId));
            context.Journal.Write("sms.queued", $"پیامک «{settings.TemplateCode}» در outbox ثبت شد.");
            return WorkflowStepResult.Continue("out");
        }

        // Goes through the same ToRequest as the queued path, but without a DedupeKey.
        var sent = await sms.SendAsync(
            SendSmsEffectHandler.ToRequest(new SendSmsEffectPayload(
                settings.TemplateCode, recipient, parameters, context.Run.Culture, context.Run.InstanceId)),
            cancellationToken).ConfigureAwait(false);

        if (sent.IsFailure)
        {
            return Refuse(context, settings, sent.Error.Message);
        }

        // A successful call that returns no message ids counts as a rejection, as in
        // SendSmsEffectHandler.
        if (sent.Value.MessageIds.Count == 0)
        {
            return Refuse(context, settings, "پیامک برای این شماره پذیرفته نشد.");
        }

        context.Journal.Write("sms.queued", $"پیامک «{settings.TemplateCode}» در صف قرار گرفت.");
        return WorkflowStepResult.Continue("out");
    }

    /// <summary>Writes the error into "smsError", then faults the run or takes the failed port.</summary>
    private static WorkflowStepResult Refuse(WorkflowActivityContext context, SendSmsSettings settings, string message)
    {
        context.Journal.Write("sms.failed", message);
        // Later steps can read the reason from smsError; each failure overwrites it.
        context.Variables.Set("smsError", message);

        return settings.FailRun
            ? WorkflowStepResult.Fault("sms.send_failed", message)
            : WorkflowStepResult.Continue(FailedPort);
    }
}
