using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Workflow;

public sealed class SignInSettings
{
    [Display(Name = "مقصد پس از ورود")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 10, Help = "نشانی داخلی سایت؛ معمولاً {{returnUrl}}")]
    [StringLength(512)]
    public string ReturnUrl { get; set; } = "{{returnUrl}}";
}

/// <summary>
/// Signs in the account an earlier registration step created, on the strength of the one-shot grant that step
/// left in the run.
///
/// <para>Outputs: <c>out</c> (signed in, or held at the second step the account's policy asks for) and
/// <c>failed</c> (no valid grant, or the account may not sign in).</para>
/// </summary>
public sealed class SignInActivity : WorkflowActivity<SignInSettings>
{
    public const string FailedPort = "failed";

    private readonly RegistrationSignInGrantProtector signInGrants;
    private readonly UserManager<AppUser> users;
    private readonly SignInManager<AppUser> signIns;
    private readonly ITwoFactorSignInCoordinator coordinator;

    public SignInActivity(
        RegistrationSignInGrantProtector signInGrants,
        UserManager<AppUser> users,
        SignInManager<AppUser> signIns,
        ITwoFactorSignInCoordinator coordinator)
    {
        this.signInGrants = signInGrants;
        this.users = users;
        this.signIns = signIns;
        this.coordinator = coordinator;
    }

    protected override async ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, SignInSettings settings, CancellationToken cancellationToken)
    {
        var grant = context.Variables.GetString(RegisterActivity.SignInGrantVariable);
        // The grant is spent on first use, whatever comes of it.
        context.Variables.Remove(RegisterActivity.SignInGrantVariable);

        if (context.IsTestRun)
        {
            context.Journal.Write("signin.simulated", "اجرای آزمایشی: ورودی انجام نشد.");
            return WorkflowStepResult.Continue();
        }

        if (!signInGrants.TryValidate(context.Run.InstanceId, grant, out var userId))
        {
            context.Journal.Write("signin.no_grant", "مجوز ورود این اجرا معتبر نیست.");
            return WorkflowStepResult.Continue(FailedPort);
        }

        var user = await users.FindByIdAsync(userId.ToString()).ConfigureAwait(false);
        if (user is null || !user.IsActive || !await signIns.CanSignInAsync(user).ConfigureAwait(false))
        {
            context.Journal.Write("signin.refused", "ورود به این حساب در حال حاضر مجاز نیست.");
            return WorkflowStepResult.Continue(FailedPort);
        }

        // Only a local path is taken as the destination; anything else becomes the member home.
        var returnUrl = WorkflowExpression.Value(settings.ReturnUrl, context.Variables);
        if (string.IsNullOrWhiteSpace(returnUrl) || !returnUrl.StartsWith('/') || returnUrl.StartsWith("//", StringComparison.Ordinal)
            || returnUrl.StartsWith("/\\", StringComparison.Ordinal))
        {
            returnUrl = "/my";
        }

        // A self-registered user signs in with a session cookie only, as the classic form does.
        var outcome = await coordinator.SignInAfterPrimaryAsync(
                user,
                rememberMe: false,
                "registration",
                returnUrl,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        context.Journal.Write(
            outcome == CoordinatedSignInOutcome.SignedIn ? "signin.done" : "signin.second_step",
            outcome == CoordinatedSignInOutcome.SignedIn ? "کاربر وارد شد." : "ورود در انتظار مرحلهٔ دوم است.");
        return WorkflowStepResult.Continue();
    }
}
