using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Framework.Web.Security;

/// <summary>
/// Names of the rate limiting policies. Endpoints refer to policies by these strings, so each value
/// must match the name used at registration. Changing one leaves that endpoint bound to a name that
/// matches no policy. Values use the "zenvavel-" prefix so they do not clash with other policy
/// names.
/// </summary>
public static class RateLimiterPolicies
{
    public const string Login = "zenvavel-login";
    public const string TwoFactor = "zenvavel-two-factor";
    public const string Registration = "zenvavel-registration";
    public const string RegistrationConfirmation = "zenvavel-registration-confirmation";
    public const string WorkflowRun = "zenvavel-workflow-run";
    public const string ApiRefresh = "zenvavel-api-refresh";
    public const string MobilePairing = "zenvavel-mobile-pairing";
    public const string FormSubmit = "zenvavel-form-submit";
    public const string FormUpload = "zenvavel-form-upload";
    public const string PostPassword = "zenvavel-post-password";
    public const string PostComment = "zenvavel-post-comment";
    public const string PaymentStart = "zenvavel-payment-start";
    public const string PaymentCallback = "zenvavel-payment-callback";
    public const string Realtime = "zenvavel-realtime";
    public const string Installer = "zenvavel-installer";
    public const string Developer = "zenvavel-developer";
    public const string SettingsAction = "zenvavel-settings-action";
    public const string MobileScreenAction = "zenvavel-mobile-screen-action";
    public const string MobileUploadChunk = "zenvavel-mobile-upload-chunk";
    public const string MobileThreadSend = "zenvavel-mobile-thread-send";
    public const string MobileNotificationPoll = "zenvavel-mobile-notification-poll";
}
