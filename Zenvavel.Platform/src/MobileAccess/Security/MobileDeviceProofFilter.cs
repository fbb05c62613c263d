using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.MobileAccess.Services;

namespace Zenvavel.Platform.Features.MobileAccess.Security;

/// <summary>
/// Enforces the gates a mobile request has to clear, in order:
/// <list type="number">
///   <item>the device is still connected (its thumbprint is on a live record),</item>
///   <item>the mobile feature is still enabled,</item>
///   <item>the signed-in user is still allowed to use the mobile app,</item>
///   <item>the device key signed this exact request.</item>
/// </list>
/// Requests carrying no device thumbprint — ordinary browser sessions — pass through
/// untouched; this filter never second-guesses cookie-based authorization.
/// </summary>
public sealed class MobileDeviceProofFilter(
    MobileDeviceProofValidator validator,
    MobileDeviceService devices,
    Zenvavel.Framework.Core.Security.IPermissionChecker permissions,
    ISettingsService settings,
    IClock clock) : IAsyncAuthorizationFilter
{
    /// <summary>
    /// Runs before model binding, so a refusal here means the action and its binders never execute.
    /// </summary>
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var thumbprint = context.HttpContext.User.FindFirstValue("zenvavel:device_jkt");
        // Only tokens carrying the device thumbprint claim are mobile; a cookie session has none
        // and is left to the usual authorization.
        if (string.IsNullOrEmpty(thumbprint))
        {
            return;
        }

        // The skip is checked after the thumbprint so a marked endpoint is only exempt from this
        // filter, not from authentication.
        if (context.ActionDescriptor.EndpointMetadata.OfType<SkipMobileDeviceProofAttribute>().Any())
        {
            return;
        }

        var cancellationToken = context.HttpContext.RequestAborted;

        // 1. Is the device still here? A revoked device is a device that can do nothing,
        //    and "nothing" covers the proof as well as the user actions.
        var device = await devices.FindLiveByThumbprintAsync(thumbprint, cancellationToken).ConfigureAwait(false);
        if (device is null)
        {
            context.Result = Refuse(context, StatusCodes.Status401Unauthorized, "device_revoked",
                "دسترسی این دستگاه قطع شده است. دوباره آن را به سایت متصل کنید.");
            return;
        }

        // Settings are read per request so turning the feature off takes effect on the very next
        // call, not at the next pairing.
        var options = await settings.GetAsync<MobileAccessSettings>(cancellationToken).ConfigureAwait(false);

        // 2. Is the feature still on? Checked ahead of the permission only
        //    because the message is nicer when the cause is "turned off", not "denied".
        if (!options.Enabled)
        {
            context.Result = Refuse(context, StatusCodes.Status403Forbidden, "mobile_disabled",
                "اتصال اپ موبایل برای این سایت غیرفعال است.");
            return;
        }

        // 3. Is this user still allowed to use the mobile app?
        if (!await permissions.IsGrantedAsync("admin.mobile.connect", cancellationToken).ConfigureAwait(false))
        {
            context.Result = Refuse(context, StatusCodes.Status403Forbidden, "mobile_not_permitted",
                "این حساب اجازهٔ استفاده از اپ موبایل را ندارد.");
            return;
        }

        // 4. The signature, last. Every check above is cheap state on this server; the
        //    signature is the one that proves something about the caller, but it proves
        //    nothing about whether the device or the feature are still welcome.
        var failure = validator.Validate(
            context.HttpContext.Request.Headers["X-Zenvavel-Proof"].ToString(),
            device.PublicKey,
            context.HttpContext.Request.Method,
            MobileRequestUri.Absolute(context.HttpContext.Request),
            TimeSpan.FromSeconds(options.ProofSkewSeconds),
            clock.UtcNow,
            null,
            out _);

        // A null result means the proof held; nothing is set and the request proceeds. The replay
        // value passed as null means no binding is asked for here.
        if (failure is { } reason)
        {
            context.Result = Refuse(context, StatusCodes.Status401Unauthorized, "device_proof_required", MobileProofMessages.Describe(reason));
        }
    }

    /// <summary>
    /// Every refusal uses the same ApiResponse envelope so the phone can branch on the error code
    /// rather than the status.
    /// </summary>
    private static ObjectResult Refuse(AuthorizationFilterContext context, int statusCode, string code, string message)
    {
        // A 401 names the proof scheme and the algorithm the server expects.
        if (statusCode == StatusCodes.Status401Unauthorized)
        {
            // Sent only on 401; a 403 means the device proved itself but may not act, so asking
            // for a new proof would be pointless.
            context.HttpContext.Response.Headers.WWWAuthenticate = "ZenvavelProof algs=\"ES256\"";
        }

        return new ObjectResult(ApiResponse<object>.Fail(new ApiError(code, message)))
        {
            StatusCode = statusCode,
        };
    }
}
