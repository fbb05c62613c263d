/*
 * Runs a phone-verification step inside a workflow. The step resolves a mobile number from
 * workflow variables, asks the one-time code service for a code and suspends with a code form. On
 * each resumption it then verifies the submitted code, issues a new one, or leaves through the
 * back port. Between suspensions the challenge id and recipient live in two internal workflow
 * variables, which Clear removes on back and on success. OtpSettings supplies the title, the
 * recipient expression, the result variable name and whether changing the number is allowed, and
 * test runs never call the code service.
 */
using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Identity.Workflow;

public sealed class OtpSettings
{
    [Display(Name = "عنوان مرحله")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 20)]
    [StringLength(200)]
    public string? Title { get; set; }

    /// <summary>The number to verify. Defaults to the number entered on the
    /// previous form.</summary>
    [Display(Name = "شمارهٔ موبایل")]
    [WorkflowField(WorkflowFieldKind.Expression, Order = 10, Help = "معمولاً از مرحلهٔ قبل می\u200cآید؛ مثلاً {{form.mobile}}")]
    [Required, StringLength(256)]
    public string Recipient { get; set; } = "{{form.mobile}}";

    /// <summary>
    /// When this is left blank, ExecuteAsync stores the verified value under verifiedMobile
    /// instead.
    /// </summary>
    [Display(Name = "متغیر نتیجه")]
    [WorkflowField(WorkflowFieldKind.VariableName, Order = 30, Help = "شمارهٔ تأییدشده زیر این نام ذخیره می\u200cشود.")]
    [StringLength(128)]
    public string ResultVariable { get; set; } = "verifiedMobile";

    [Display(Name = "اجازهٔ تغییر شماره")]
    [WorkflowField(WorkflowFieldKind.Boolean, Order = 40, Help = "دکمهٔ «تغییر شماره» نشان داده می\u200cشود و خروجی «بازگشت» را می\u200cگیرد.")]
    public bool AllowChangeNumber { get; set; } = true;
}

/// <summary>
/// Sends a one-time code to a phone number and suspends until the code is
/// entered.
///
/// <para>Outputs: <c>out</c> (verified — the number is in
/// <c>verifiedMobile</c>), <c>back</c> (the customer wished to use another
/// number), <c>failed</c> (the code could not be issued at all).</para>
/// </summary>
public sealed class OtpActivity : WorkflowActivity<OtpSettings>
{
    public const string BackPort = "back";
    public const string FailedPort = "failed";

    /// <summary>
    /// Holds the issued challenge id; while it is present, a resumed submission is verified rather
    /// than triggering a new code.
    /// </summary>
    private const string ChallengeVariable = "__otp.challengeId";
    private const string RecipientVariable = "__otp.recipient";

    private readonly IOneTimeCodeService codes;

    public OtpActivity(IOneTimeCodeService codes)
        => this.codes = codes;

    protected override async ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, OtpSettings settings, CancellationToken cancellationToken)
    {
        // The recipient is re-evaluated and normalized on every entry, passing "98" to Normalize;
        // an expression that resolves to nothing faults the run instead of taking the failed port.
        var recipient = SmsPhoneNumbers.Normalize(WorkflowExpression.Value(settings.Recipient, context.Variables), "98");
        if (string.IsNullOrWhiteSpace(recipient))
            return WorkflowStepResult.Fault("otp.no_recipient", "شمارهٔ موبایلی برای ارسال کد در دسترس نیست.");

        // No input means the step is being entered rather than resumed, so a code is issued
        // straight away.
        if (context.Input is null)
            return await IssueAsync(context, settings, recipient, cancellationToken).ConfigureAwait(false);

        var action = context.InputValue("__action");

        // When AllowChangeNumber is false, a back action is ignored here and falls through to the
        // code check below.
        if (string.Equals(action, BackPort, StringComparison.Ordinal) && settings.AllowChangeNumber)
        {
            Clear(context);

            return WorkflowStepResult.Continue(BackPort);
        }

        if (string.Equals(action, "resend", StringComparison.Ordinal))
            return await IssueAsync(context, settings, recipient, cancellationToken).ConfigureAwait(false);

        if (context.Variables.GetGuid(ChallengeVariable) is not { } challengeId)

            // A submission with no challenge behind it has nothing to verify —
            // issue a fresh code.
            return await IssueAsync(context, settings, recipient, cancellationToken).ConfigureAwait(false);

        var code = context.InputValue("code") ?? string.Empty;
        // Verification uses the same "verify-phone" purpose as RequestAsync. A rejected code keeps
        // the challenge and re-suspends the form with the service's message and resend enabled.
        var verified = await codes.VerifyAsync(challengeId, code, "verify-phone", cancellationToken).ConfigureAwait(false);
        if (verified.IsFailure)
        {
            context.Journal.Write("otp.rejected", $"کد واردشده پذیرفته نشد ({verified.Error.Code}).");

            return context.SuspendWith("code", View(settings, recipient, verified.Error.Message, canResend: true));
        }

        // The service's verified value is what gets stored, not the typed recipient; Clear then
        // drops the challenge, so a later re-entry starts a fresh one.
        context.Variables.Set(string.IsNullOrWhiteSpace(settings.ResultVariable) ? "verifiedMobile" : settings.ResultVariable, verified.Value);
        Clear(context);

        context.Journal.Write("otp.verified", "شمارهٔ موبایل تأیید شد.");

        return WorkflowStepResult.Continue("out");
    }

    private async ValueTask<WorkflowStepResult> IssueAsync(WorkflowActivityContext context, OtpSettings settings, string recipient, CancellationToken cancellationToken)
    {
        // Never during Test mode — a designer clicking through must not send a
        // real SMS to a customer.
        if (context.IsTestRun)
        {
            context.Journal.Write("otp.simulated", "اجرای آزمایشی: پیامکی ارسال نشد.");

            return context.SuspendWith("code", View(settings, recipient, error: null, canResend: false));
        }

        // The run's IP address and idempotency key are passed through, along with the same purpose
        // string that VerifyAsync later checks.
        var issued = await codes.RequestAsync(
            recipient,
            "verify-phone",
            context.Run.IpAddress,
            context.Run.IdempotencyKey,
            cancellationToken).ConfigureAwait(false);

        if (issued.IsFailure)
        {
            // A second request inside the cooldown is still a usable state when
            // a challenge already exists: the customer just has to wait.
            if (issued.Error.Code == "otp.too_soon" && context.Variables.GetGuid(ChallengeVariable) is not null)
                return context.SuspendWith("code", View(settings, recipient, issued.Error.Message, canResend: false));

            // Any other failure, or too_soon with no challenge yet, leaves by the failed port,
            // with the service message saved in otpError for later steps.
            context.Journal.Write("otp.not_sent", $"ارسال کد ناموفق بود ({issued.Error.Code}).");

            context.Variables.Set("otpError", issued.Error.Message);

            return WorkflowStepResult.Continue(FailedPort);
        }

        // Setting the new challenge id replaces any earlier one, so after a resend only the latest
        // challenge id is passed to VerifyAsync.
        context.Variables.Set(ChallengeVariable, issued.Value.ChallengeId);
        context.Variables.Set(RecipientVariable, recipient);

        context.Journal.Write("otp.sent", $"کد تأیید به {issued.Value.MaskedRecipient} ارسال شد.");

        // Only this path passes issued, so only here does the form get the expiry and
        // resend-allowed timestamps in round-trip "O" format.
        return context.SuspendWith("code", View(settings, recipient, error: null, canResend: false, issued: issued.Value));
    }

    /// <summary>
    /// Removes both internal variables; it runs on back and after successful verification, so the
    /// next entry issues a new code.
    /// </summary>
    private static void Clear(WorkflowActivityContext context)
    {
        context.Variables.Remove(ChallengeVariable);

        context.Variables.Remove(RecipientVariable);
    }

    /// <summary>The state the form renders: a masked number and a single
    /// code field.</summary>
    private static JsonObject View(OtpSettings settings, string recipient, string? error, bool canResend, OneTimeCodeIssued? issued = null) => new()
    {
        ["kind"] = "code",
        ["title"] = settings.Title,
        ["recipient"] = issued?.MaskedRecipient ?? SmsPhoneNumbers.Mask(recipient),
        ["error"] = error,
        ["canResend"] = canResend,
        ["canChangeNumber"] = settings.AllowChangeNumber,
        ["expiresOnUtc"] = issued?.ExpiresOnUtc.ToString("O"),
        ["resendAllowedOnUtc"] = issued?.ResendAllowedOnUtc.ToString("O"),
    };
}
