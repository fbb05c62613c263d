/*
 * Describes three account activities to the workflow engine. Each descriptor binds an activity
 * name to its activity class, settings class, output ports and produced variables. The names are
 * what graph nodes put in their Activity field; RegistrationWorkflowProvider's default graph, for
 * example, uses identity.register and identity.sign-in. HasSideEffects is set on all three.
 */
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Identity.Workflow;

/// <summary>The account steps a workflow can run: verify a mobile number, create the account, sign it in.</summary>
internal sealed class IdentityWorkflowActivityProvider : IWorkflowActivityProvider
{
    /// <summary>
    /// This is an iterator, so every enumeration builds new descriptor objects, always in the order
    /// otp, register, sign-in.
    /// </summary>
    public IEnumerable<WorkflowActivityDescriptor> GetActivities()
    {
        // The code step waits for the visitor, so it suspends; it sends an SMS, so test runs
        // simulate it.
        yield return new WorkflowActivityDescriptor
        {
            Name = "identity.otp",
            DisplayName = "تأیید موبایل با کد",
            Description = "یک کد یک‌بارمصرف به موبایل می‌فرستد و تا واردشدن آن منتظر می‌ماند.",
            Category = "interaction",
            Icon = "ri-smartphone-line",
            ActivityType = typeof(OtpActivity),
            SettingsType = typeof(OtpSettings),
            CanSuspend = true,
            HasSideEffects = true,
            Owner = "identity",
            Ports =
            [
                WorkflowPort.Default,
                new WorkflowPort(OtpActivity.BackPort, "بازگشت", "وقتی بازدیدکننده شمارهٔ دیگری بخواهد."),
                new WorkflowPort(OtpActivity.FailedPort, "ناموفق", "وقتی کد ارسال نشود."),
            ],
            Produces = [new WorkflowVariableDeclaration { Name = "verifiedMobile", DisplayName = "موبایل تأییدشده" }],
        };

        // Register has no default port: it leaves only through created, pending or failed. An edge
        // leaving this node must therefore name one of those ports. It does not set CanSuspend.
        yield return new WorkflowActivityDescriptor
        {
            Name = "identity.register",
            DisplayName = "ساخت حساب",
            Description = "حساب کاربری را از داده‌های فرم می‌سازد.",
            Category = "account",
            Icon = "ri-user-add-line",
            ActivityType = typeof(RegisterActivity),
            SettingsType = typeof(RegisterSettings),
            HasSideEffects = true,
            Owner = "identity",
            Ports =
            [
                new WorkflowPort(RegisterActivity.CreatedPort, "ساخته شد"),
                new WorkflowPort(RegisterActivity.PendingPort, "در انتظار تأیید"),
                new WorkflowPort(RegisterActivity.FailedPort, "ناموفق"),
            ],
            Produces =
            [
                new WorkflowVariableDeclaration { Name = RegisterActivity.UserVariable, DisplayName = "شناسهٔ کاربر" },
                new WorkflowVariableDeclaration { Name = "confirmationId", DisplayName = "شناسهٔ تأیید" },
                new WorkflowVariableDeclaration { Name = RegisterActivity.ErrorVariable, DisplayName = "خطاهای ثبت‌نام" },
            ],
        };

        // Sign-in declares no produced variables. It relies on the sign-in grant that the register
        // step leaves in the same run, so in a graph it only works after identity.register.
        yield return new WorkflowActivityDescriptor
        {
            Name = "identity.sign-in",
            DisplayName = "ورود به حساب",
            Description = "حسابی را که گام ساخت حساب در همین اجرا ساخته است وارد می‌کند.",
            Category = "account",
            Icon = "ri-login-box-line",
            ActivityType = typeof(SignInActivity),
            SettingsType = typeof(SignInSettings),
            HasSideEffects = true,
            Owner = "identity",
            Ports =
            [
                WorkflowPort.Default,
                new WorkflowPort(SignInActivity.FailedPort, "ناموفق"),
            ],
        };
    }
}
