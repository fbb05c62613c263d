/*
 * Builds the fixed palette of built-in workflow activities. Each descriptor pairs a unique name
 * with the type that runs it, an optional settings type, display and description texts, a
 * category, an icon class and its outgoing ports. The registrar adds this provider whether or not
 * the feature is enabled, so the palette is declared even while workflows are off. Ports decide
 * what can follow a step: an empty list ends a path. Descriptors that leave Ports unset keep
 * whatever value WorkflowActivityDescriptor gives it by default.
 */
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Features.Workflows.Activities;

namespace Zenvavel.Platform.Features.Workflows;

/// <summary>
/// The activities <c>Zenvavel.Platform</c> ships, with their display texts, categories, icons and
/// ports written out in one place.
/// </summary>
internal sealed class CoreWorkflowActivityProvider : IWorkflowActivityProvider
{
    /// <summary>
    /// This is an iterator, so nothing is built until the sequence is enumerated. Each enumeration
    /// creates fresh descriptor instances in the same order, so enumerating twice yields distinct
    /// objects.
    /// </summary>
    public IEnumerable<WorkflowActivityDescriptor> GetActivities()
    {
        // This is the only descriptor marked IsTrigger and the only one without a SettingsType. It
        // exposes the single default port so the first step can be connected.
        yield return new WorkflowActivityDescriptor
        {
            Name = "core.start",
            DisplayName = "شروع",
            Description = "نقطهٔ آغاز فرایند.",
            Category = "trigger",
            Icon = "ri-play-circle-line",
            ActivityType = typeof(StartActivity),
            IsTrigger = true,
            Ports = [WorkflowPort.Default]
        };

        yield return new WorkflowActivityDescriptor
        {
            Name = "core.end",
            DisplayName = "پایان",
            Description = "اجرا را با یک نتیجهٔ مشخص تمام می\u200Cکند.",
            Category = "general",
            Icon = "ri-stop-circle-line",
            ActivityType = typeof(EndActivity),
            SettingsType = typeof(EndSettings),
            Ports = []
        };

        // Declares exactly two fixed branches, True and False; which one is taken is configured
        // through ConditionSettings.
        yield return new WorkflowActivityDescriptor
        {
            Name = "core.condition",
            DisplayName = "شرط",
            Description = "بر اساس مقدار یک متغیر، یکی از دو مسیر را انتخاب می\u200Cکند.",
            Category = "logic",
            Icon = "ri-git-branch-line",
            ActivityType = typeof(ConditionActivity),
            SettingsType = typeof(ConditionSettings),
            Ports = [WorkflowPort.True, WorkflowPort.False]
        };

        // Only the fallback "default" port is declared here, so any per-case branches are not part
        // of this fixed list.
        yield return new WorkflowActivityDescriptor
        {
            Name = "core.switch",
            DisplayName = "چندمسیره",
            Description = "یک مقدار را با چند حالت مقایسه و مسیر مناسب را انتخاب می\u200Cکند.",
            Category = "logic",
            Icon = "ri-git-branch-line",
            ActivityType = typeof(SwitchActivity),
            SettingsType = typeof(SwitchSettings),
            Ports = [new WorkflowPort("default", "سایر موارد")]
        };

        // Set-variable, remove-variable and log leave Ports unset, so they take the descriptor's
        // default ports.
        yield return new WorkflowActivityDescriptor
        {
            Name = "core.set-variable",
            DisplayName = "تعیین متغیر",
            Description = "مقداری را در اجرا ذخیره می\u200Cکند تا گام\u200Cهای بعدی از آن استفاده کنند.",
            Category = "data",
            Icon = "ri-braces-line",
            ActivityType = typeof(SetVariableActivity),
            SettingsType = typeof(SetVariableSettings)
        };

        yield return new WorkflowActivityDescriptor
        {
            Name = "core.remove-variable",
            DisplayName = "پاک\u200Cکردن متغیر",
            Description = "یک مقدار را از اجرای جاری پاک می\u200Cکند.",
            Category = "data",
            Icon = "ri-delete-back-2-line",
            ActivityType = typeof(RemoveVariableActivity),
            SettingsType = typeof(RemoveVariableSettings)
        };

        yield return new WorkflowActivityDescriptor
        {
            Name = "core.log",
            DisplayName = "یادداشت",
            Description = "یک سطر در تاریخچهٔ اجرا ثبت می\u200Cکند.",
            Category = "general",
            Icon = "ri-sticky-note-line",
            ActivityType = typeof(LogActivity),
            SettingsType = typeof(LogSettings)
        };

        // Like end, this descriptor has an empty port list. Its extra details come from
        // FailSettings.
        yield return new WorkflowActivityDescriptor
        {
            Name = "core.fail",
            DisplayName = "توقف با خطا",
            Description = "اجرا را عمداً با کد و پیام مشخص متوقف می\u200Cکند.",
            Category = "general",
            Icon = "ri-error-warning-line",
            ActivityType = typeof(FailActivity),
            SettingsType = typeof(FailSettings),
            Ports = []
        };

        // Wait and delay are the only descriptors with CanSuspend set. Both keep the default
        // ports, so a run continues after them once it resumes.
        yield return new WorkflowActivityDescriptor
        {
            Name = "core.wait",
            DisplayName = "انتظار",
            Description = "اجرا را متوقف می\u200Cکند تا پاسخی از بیرون برسد.",
            Category = "interaction",
            Icon = "ri-pause-circle-line",
            ActivityType = typeof(WaitActivity),
            SettingsType = typeof(WaitSettings),
            CanSuspend = true
        };

        yield return new WorkflowActivityDescriptor
        {
            Name = "core.delay",
            DisplayName = "تأخیر",
            Description = "اجرا را برای مدتی متوقف می\u200Cکند و بعد خودش ادامه می\u200Cدهد.",
            Category = "general",
            Icon = "ri-time-line",
            ActivityType = typeof(DelayActivity),
            SettingsType = typeof(DelaySettings),
            CanSuspend = true
        };

        // This is the one name outside the "core." prefix, filed under "data" alongside the
        // variable steps. Its two named ports, "out" and "not-found", let a design route a missing
        // match differently from a found one.
        yield return new WorkflowActivityDescriptor
        {
            Name = "data.lookup",
            DisplayName = "جست\u200Cوجو در داده\u200Cها",
            Description = "یک شناسه را به معنی\u200Cاش تبدیل می\u200Cکند؛ مثلاً شناسهٔ استان به نام آن.",
            Category = "data",
            Icon = "ri-search-2-line",
            ActivityType = typeof(LookupActivity),
            SettingsType = typeof(LookupSettings),
            Ports =
            [
                new WorkflowPort("out", "پیدا شد"),
                new WorkflowPort("not-found", "پیدا نشد")
            ]
        };
    }
}
