using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Forms.Workflow;

/// <summary>
/// شاخهٔ فرم‌ساز؛ در دستهٔ «تعامل با بازدیدکننده» و پشتِ همان مجوزی عرضه می‌شود که صفحهٔ فرم‌ها با آن باز می‌شود.
/// </summary>
internal sealed class FormsWorkflowActivityProvider : IWorkflowActivityProvider
{
    /// <inheritdoc />
    public IEnumerable<WorkflowActivityDescriptor> GetActivities()
    {
        // CanSuspend is needed because the step pauses the run while it waits for the visitor to
        // post.
        yield return new WorkflowActivityDescriptor
        {
            Name = "form.render",
            DisplayName = "فرم",
            Description = "یک فرم از فرم‌ساز را نشان می‌دهد و پاسخ را در اجرا ذخیره می‌کند.",
            Category = "interaction",
            Icon = "ri-survey-line",
            ActivityType = typeof(FormActivity),
            SettingsType = typeof(FormSettings),
            CanSuspend = true,
            RequiredPermission = "content.forms.view",
            Ports =
            [
                WorkflowPort.Default,
                new WorkflowPort(FormActivity.BackPort, "بازگشت", "وقتی بازدیدکننده دکمهٔ بازگشت را بزند."),
            ],
        };
    }
}
