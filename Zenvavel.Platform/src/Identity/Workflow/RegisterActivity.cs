/*
 * Runs account creation as a workflow step. RegisterSettings holds expressions that map workflow
 * variables to the registration fields, and ExecuteAsync resolves them, calls
 * SelfRegistrationService and routes to the created, pending or failed port. The password must be
 * mapped by a plain {{path}} expression, so that the step can remove that variable afterwards
 * whatever the outcome. A successful creation leaves the user id and a short-lived sign-in grant,
 * bound to the workflow instance, in the variables. The service receives BuildConfirmationUrl to
 * build confirmation links.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Routing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Platform.Features.Identity.Services;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Workflow;

public sealed class RegisterSettings
{
    [Display(Name = "نام")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 10, Group = "نگاشت فیلدها")]
    [StringLength(256)]
    public string FirstName { get; set; } = "{{form.firstName}}";

    [Display(Name = "نام خانوادگی")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 20, Group = "نگاشت فیلدها")]
    [StringLength(256)]
    public string LastName { get; set; } = "{{form.lastName}}";

    [Display(Name = "شمارهٔ موبایل")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 30, Group = "نگاشت فیلدها")]
    [StringLength(256)]
    public string MobileNumber { get; set; } = "{{form.mobile}}";

    [Display(Name = "ایمیل")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 40, Group = "نگاشت فیلدها")]
    [StringLength(256)]
    public string Email { get; set; } = "{{form.email}}";

    [Display(Name = "کد ملی")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 50, Group = "نگاشت فیلدها")]
    [StringLength(256)]
    public string NationalCode { get; set; } = "{{form.nationalCode}}";

    [Display(Name = "گذرواژه")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 60, Group = "نگاشت فیلدها", Help = "باید مستقیماً به متغیر گذرواژه، مانند {{form.password}}، اشاره کند.")]
    [StringLength(256)]
    public string Password { get; set; } = "{{form.password}}";
}

/// <summary>
/// Creates the customer account for a self-registration.
///
/// <para>One activity, three outcomes: <c>created</c>, <c>pending</c> (the
/// registration waits for proof of ownership) and <c>failed</c>.</para>
/// </summary>
public sealed class RegisterActivity : WorkflowActivity<RegisterSettings>
{
    public const string CreatedPort = "created";
    public const string PendingPort = "pending";
    public const string FailedPort = "failed";

    /// <summary>
    /// Variable names that later steps read: the created user id, the protected sign-in grant and
    /// the refusal text.
    /// </summary>
    public const string UserVariable = "userId";
    public const string SignInGrantVariable = "registrationSignInGrant";
    public const string ErrorVariable = "registrationErrors";

    private readonly SelfRegistrationService registration;
    private readonly RegistrationSignInGrantProtector signInGrants;
    private readonly IHttpContextAccessor http;
    private readonly LinkGenerator links;

    public RegisterActivity(SelfRegistrationService registration, RegistrationSignInGrantProtector signInGrants, IHttpContextAccessor http, LinkGenerator links)
    {
        this.registration = registration;
        this.signInGrants = signInGrants;
        this.http = http;
        this.links = links;
    }

    protected override async ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, RegisterSettings settings, CancellationToken cancellationToken)
    {
        // Computed before the try, so the finally block knows which variable holds the password;
        // it is empty when the mapping is not a single {{path}}.
        var passwordPath = SettingsPath(settings.Password);

        try
        {
            // A password mapping that is not a direct variable reference fails the step before any
            // value is resolved.
            if (passwordPath.Length == 0)
            {
                context.Variables.Set(ErrorVariable, "نگاشت گذرواژه برای ساخت حساب معتبر نیست.");

                return WorkflowStepResult.Continue(FailedPort);
            }

            var mobile = Value(settings.MobileNumber, context);
            var password = Value(settings.Password, context);

            if (string.IsNullOrWhiteSpace(mobile) || string.IsNullOrWhiteSpace(password))
            {
                context.Variables.Set(ErrorVariable, "اطلاعات لازم برای ساخت حساب کامل نیست.");

                return WorkflowStepResult.Continue(FailedPort);
            }

            // A test run stops after the input checks, so it takes the created port without
            // calling the service and without setting userId or the grant.
            if (context.IsTestRun)
            {
                context.Journal.Write("register.simulated", "اجرای آزمایشی: حسابی ساخته نشد.");

                return WorkflowStepResult.Continue(CreatedPort);
            }

            var result = await registration.RegisterAsync(
                new SelfRegistrationRequest
                {
                    FirstName = Value(settings.FirstName, context) ?? string.Empty,
                    LastName = Value(settings.LastName, context) ?? string.Empty,
                    MobileNumber = mobile,
                    NationalCode = Value(settings.NationalCode, context),
                    Email = Value(settings.Email, context),
                    Password = password,
                    IpAddress = context.Run.IpAddress,
                    IdempotencyKey = context.Run.IdempotencyKey,
                },
                BuildConfirmationUrl,
                cancellationToken).ConfigureAwait(false);

            switch (result.Outcome)
            {
                // Masked is routed the same way as AwaitingConfirmation, so later steps follow one
                // pending path for both; confirmationId is set only when the result carries one.
                case SelfRegistrationOutcome.AwaitingConfirmation or SelfRegistrationOutcome.Masked:

                    if (result.Confirmation?.ConfirmationId is { } id)
                        context.Variables.Set("confirmationId", id);

                    context.Journal.Write("register.pending", "ثبت\u200cنام در انتظار تأیید است.");

                    return WorkflowStepResult.Continue(PendingPort);

                case SelfRegistrationOutcome.Failed:
                    // The service's error messages are joined with single spaces into one string.
                    context.Variables.Set(ErrorVariable, string.Join(" ", result.Errors));

                    context.Journal.Write("register.refused", "ثبت\u200cنام پذیرفته نشد.");

                    return WorkflowStepResult.Continue(FailedPort);

                default:
                    // Any other outcome is treated as created, and the code relies on result.User
                    // being present there.
                    var user = result.User!;
                    context.Variables.Set(UserVariable, user.Id);
                    // The grant goes into a sensitive variable and is bound to this run's instance
                    // id, so TryValidate accepts it only for the same instance and within its
                    // lifetime.
                    context.Variables.SetSensitive(
                        SignInGrantVariable,
                        signInGrants.Issue(context.Run.InstanceId, user.Id));

                    context.Journal.Write("register.created", "حساب ساخته شد.");

                    return WorkflowStepResult.Continue(CreatedPort);
            }
        }
        finally
        {
            // Runs on every exit, including the test-run, failed and exception paths, and removes
            // the raw password variable from the run.
            if (passwordPath.Length > 0)
                context.Variables.Remove(passwordPath);
        }
    }

    /// <summary>
    /// Callback handed to RegisterAsync that turns a confirmation token into an absolute
    /// ConfirmRegistration link in the Admin area. Outside an HTTP request, or when no route
    /// matches, it returns an empty string.
    /// </summary>
    string BuildConfirmationUrl(string confirmationToken)
    {
        var httpContext = http.HttpContext;
        if (httpContext is null)
            return string.Empty;

        return links.GetUriByAction(
            httpContext,
            action: "ConfirmRegistration",
            controller: "Account",
            values: new { area = "Admin", token = confirmationToken }) ?? string.Empty;
    }

    /// <summary>
    /// Resolves an expression against the run's variables and trims the result. Blank results
    /// become null, which the mobile and password checks and the ?? string.Empty fallbacks rely on.
    /// </summary>
    private static string? Value(string? expression, WorkflowActivityContext context)
    {
        var value = WorkflowExpression.Value(expression, context.Variables);

        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Extracts the variable path from an expression that is exactly one placeholder. For example,
    /// " {{ form.password }} " gives "form.password", while "x{{a}}", "{{}}" and "{{a}}{{b}}" give
    /// empty, the last because its inner text still contains braces.
    /// </summary>
    private static string SettingsPath(string? expression)
    {
        var text = expression?.Trim() ?? string.Empty;

        if (!text.StartsWith("{{", StringComparison.Ordinal)
            || !text.EndsWith("}}", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var inner = text[2..^2].Trim();

        return inner.Length > 0 && !inner.Contains('{') && !inner.Contains('}')
            ? inner
            : string.Empty;
    }
}
