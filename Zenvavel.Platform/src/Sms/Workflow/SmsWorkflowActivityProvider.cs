using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Sms.Workflow;

/// <summary>Registers the SMS module's workflow activities: <c>sms.send</c>.</summary>
internal sealed class SmsWorkflowActivityProvider : IWorkflowActivityProvider
{
    /// <summary>
    /// Name doubles as the deferred-effect kind, and the port names must equal what SendSmsActivity
    /// returns: "out" and FailedPort.
    /// </summary>
    public IEnumerable<WorkflowActivityDescriptor> GetActivities() =>
    [
        new WorkflowActivityDescriptor
        {
            // Shared with SendSmsEffectHandler.Kind.
            Name = SendSmsActivity.EffectKind,
            DisplayName = "ارسال پیامک",
            Description = "یک الگوی پیامک را برای یک گیرنده در صف ارسال می‌گذارد.",
            Category = "messaging",
            Icon = "ri-message-2-line",
            ActivityType = typeof(SendSmsActivity),
            SettingsType = typeof(SendSmsSettings),
            HasSideEffects = true,
            Ports =
            [
                new WorkflowPort("out", "ارسال شد"),
                new WorkflowPort(SendSmsActivity.FailedPort, "ناموفق"),
            ],
        },
    ];
}
