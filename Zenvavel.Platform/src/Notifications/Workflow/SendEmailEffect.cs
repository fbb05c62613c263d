/*
 * Connects the notifications module to workflows. A descriptor advertises the email.send activity,
 * and a deferred-effect handler turns a stored JSON payload into a call to the notification
 * service. The payload record mirrors the service's parameters, so the handler passes them
 * straight through and returns the service's Result unchanged.
 */
using System.Text.Json;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Core.Messaging;

namespace Zenvavel.Platform.Features.Notifications.Workflow;

/// <summary>
/// The payload of a <c>email.send</c> side effect: the inputs <c>INotificationService.SendEmailAsync</c> takes.
/// </summary>
internal sealed record SendEmailEffectPayload(
    string TemplateKey,
    string Recipient,
    IReadOnlyDictionary<string, string>? Tokens,
    string? Culture);

/// <summary>
/// Executes a <see cref="WorkflowDeferredEffect"/> whose <c>Kind</c> is <c>email.send</c>: deserializes
/// its <see cref="SendEmailEffectPayload"/> and delegates to <see cref="INotificationService.SendEmailAsync"/>.
/// </summary>
internal sealed class SendEmailEffectHandler(INotificationService notifications) : IWorkflowDeferredEffectHandler
{
    /// <summary>
    /// Web defaults read property names case-insensitively and expect camelCase, so
    /// {"templateKey":"welcome","recipient":"x"} binds to the record, leaving Tokens and Culture
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The same string as the Name of the activity descriptor below.
    /// </summary>
    public string Kind => "email.send";

    public async Task<Result> HandleAsync(WorkflowDeferredEffect effect, CancellationToken cancellationToken = default)
    {
        // A JSON literal null gives a null payload and a failure Result. Malformed JSON throws
        // JsonException instead, and this method does not catch it.
        var payload = JsonSerializer.Deserialize<SendEmailEffectPayload>(effect.PayloadJson, Json);
        if (payload is null)
        {
            return Result.Failure(new Error("workflow.email_payload_invalid", "محتوای ایمیل ورک‌فلو معتبر نیست."));
        }

        return await notifications.SendEmailAsync(
            payload.TemplateKey, payload.Recipient, payload.Tokens, payload.Culture, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Registers the notifications module's workflow activities: <c>email.send</c>.
/// </summary>
internal sealed class NotificationsWorkflowActivityProvider : IWorkflowActivityProvider
{
    /// <summary>
    /// A single activity is declared, flagged as having side effects, with two output ports: "out"
    /// and "failed". SendEmailActivity and SendEmailSettings are referenced only by type here.
    /// </summary>
    public IEnumerable<WorkflowActivityDescriptor> GetActivities() =>
    [
        new WorkflowActivityDescriptor
        {
            Name = "email.send",
            DisplayName = "ارسال ایمیل",
            Description = "یک قالب اعلان را رندر و برای ارسال در صف می‌گذارد.",
            Category = "messaging",
            Icon = "ri-mail-send-line",
            ActivityType = typeof(SendEmailActivity),
            SettingsType = typeof(SendEmailSettings),
            HasSideEffects = true,
            Ports =
            [
                new WorkflowPort("out", "ارسال شد"),
                new WorkflowPort("failed", "ناموفق"),
            ],
        },
    ];
}
