/*
 * Defines a workflow step that sends a templated email. SendEmailSettings holds the template key,
 * the recipient expression, the token lines and the failure mode, and SendEmailActivity evaluates
 * them against the run's variables. With a valid recipient, a test run only writes a journal
 * entry. Otherwise the send is deferred as an effect when the context supports that, or sent
 * inline through the notification service. Failures are journaled and stored in emailError, then
 * either fault the run or continue through the failed port, depending on FailRun.
 */
namespace Zenvavel.Platform.Features.Notifications.Workflow;

using System.ComponentModel.DataAnnotations;
using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>The settings of a <see cref="SendEmailActivity"/> step.</summary>
public sealed class SendEmailSettings
{
    [Display(Name = "قالب ایمیل"), Required, StringLength(128)]
    [WorkflowField(WorkflowFieldKind.NotificationTemplate, Order = 10)]
    public string TemplateKey { get; set; } = string.Empty;

    /// <summary>
    /// The default expression reads the form's email field; it is resolved at run time, not when
    /// the step is saved.
    /// </summary>
    [Display(Name = "گیرنده"), Required, StringLength(256)]
    [WorkflowField(WorkflowFieldKind.Expression,
        Order = 20,
        Help = "مثلاً {{form.email}}")]
    public string Recipient { get; set; } = "{{form.email}}";

    [Display(Name = "جایگزین\u200Cها"), StringLength(2000)]
    [WorkflowField(WorkflowFieldKind.Multiline,
        Order = 30,
        Rows = 3,
        Help = "هر سطر «نام=مقدار»؛ در قالب به شکل {{نام}} استفاده می\u200Cشود.")]
    public string? Tokens { get; set; }

    [Display(Name = "توقف اجرا در صورت خطا")]
    [WorkflowField(WorkflowFieldKind.Boolean,
        Order = 40,
        Help = "خاموش: اجرا از خروجی «ناموفق» ادامه می\u200Cیابد.")]
    public bool FailRun { get; set; }
}

/// <summary>
/// Queues an email for its template, sending it through the template's own configuration.
///
/// Sending is a live external call, kept out of the graph walk. A completion therefore
/// <i>queues</i> the send as an effect, which the engine pays once the run has finished. A caller
/// that does not support deferred effects
/// (<see cref="WorkflowActivityContext.SupportsDeferredEffects"/>) falls back to the inline send.
/// </summary>
public sealed class SendEmailActivity(INotificationService notifications) : WorkflowActivity<SendEmailSettings>
{
    public const string FailedPort = "failed";

    /// <summary>Matches <c>Notifications.Workflow.SendEmailEffectHandler.EffectKind</c>.</summary>
    internal const string EffectKind = "email.send";

    protected override async ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        SendEmailSettings settings,
        CancellationToken cancellationToken)
    {
        // The expression is resolved against the run variables and trimmed; a null result stays
        // null and is refused below.
        var recipient = WorkflowExpression.Value(settings.Recipient, context.Variables)?.Trim();
        // The check is only loose: any non-blank value containing an at sign passes, so "a@b" is
        // accepted while "ab" goes to Refuse.
        if (string.IsNullOrWhiteSpace(recipient) || !recipient.Contains('@', StringComparison.Ordinal))
        {
            return Refuse(context, settings, "نشانی ایمیل گیرنده در دسترس یا معتبر نیست.");
        }

        // Test runs stop here, after the recipient check, so tokens are never parsed and nothing
        // is queued or sent.
        if (context.IsTestRun)
        {
            context.Journal.Write("email.simulated", "اجرای آزمایشی: ایمیلی ارسال نشد.");
            return WorkflowStepResult.Continue("out");
        }

        var parameters = WorkflowActivityParameters.Parse(settings.Tokens, context.Variables);

        // The payload carries the template, recipient, parsed parameters and the run's culture,
        // because the effect handler acts only after the run has finished.
        if (context.SupportsDeferredEffects)
        {
            context.DeferEffect(EffectKind, new SendEmailEffectPayload(
                settings.TemplateKey, recipient, parameters, context.Run.Culture));

            context.Journal.Write("email.queued", $"ایمیل «{settings.TemplateKey}» در outbox ثبت شد.");

            return WorkflowStepResult.Continue("out");
        }

        var queued = await notifications.SendEmailAsync(
            settings.TemplateKey, recipient, parameters, context.Run.Culture, cancellationToken).ConfigureAwait(false);

        if (queued.IsFailure)
        {
            return Refuse(context, settings, queued.Error.Message);
        }

        context.Journal.Write("email.queued", $"ایمیل «{settings.TemplateKey}» در صف قرار گرفت.");

        return WorkflowStepResult.Continue("out");
    }

    /// <summary>
    /// The shared failure path exposes the message as emailError before choosing a fault or the
    /// failed port, so steps wired to that port can read it.
    /// </summary>
    private static WorkflowStepResult Refuse(
        WorkflowActivityContext context,
        SendEmailSettings settings,
        string message)
    {
        context.Journal.Write("email.failed", message);
        context.Variables.Set("emailError", message);

        return settings.FailRun
            ? WorkflowStepResult.Fault("email.send_failed", message)
            : WorkflowStepResult.Continue(FailedPort);
    }
}
