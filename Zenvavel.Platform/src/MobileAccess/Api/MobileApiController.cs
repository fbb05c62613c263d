/*
 * Serves the native mobile client's endpoints under api/mobile: pairing a new installation,
 * getting or refreshing its access token, reading the current session, and disconnecting. Pair and
 * Token are anonymous and carry their own signed device proof in the body. Each first checks that
 * mobile access is enabled in the settings and validates the proof against a public key, and only
 * then works with pairing codes, devices or sessions. Session and Disconnect find the device
 * through the thumbprint claim on the already-authenticated caller, and look it up live on each
 * call. Every refusal goes through Refuse, which wraps a code and message in the shared failure
 * envelope with an explicit status.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Platform.Features.MobileAccess.Security;
using Zenvavel.Platform.Features.MobileAccess.Services;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

/// <summary>
/// The native mobile client's one real API surface.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/mobile")]
public sealed class MobileApiController(
    MobilePairingService pairing,
    MobileDeviceService devices,
    MobileDeviceProofValidator proofs,
    IApiSessionIssuer sessions,
    IUserDirectory users,
    ISettingsService settings,
    IClock clock) : ZenvavelApiControllerBase
{
    /// <summary>Redeems the code shown by the website and binds this installation to an account.</summary>
    [HttpPost("pair")]
    [AllowAnonymous]
    [SkipMobileDeviceProof]
    [EnableRateLimiting("zenvavel-mobile-pairing")]
    [ProducesResponseType(typeof(ApiResponse<MobilePairResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Pair(MobilePairRequest? request, CancellationToken cancellationToken)
    {
        // Invalid input answers the project's standard error code 400. It must not answer 429:
        // that says "you tried too many times" when in fact nothing was tried.
        if (request is null || !ModelState.IsValid)
        {
            return ApiInvalidBody("کد اتصال، کلید عمومی و امضای دستگاه الزامی است.");
        }

        // Settings are fetched on each call rather than held by the controller, so Enabled and
        // ProofSkewSeconds are read fresh for this request.
        var options = await settings.GetAsync<MobileAccessSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.Enabled)
        {
            return Refuse(StatusCodes.Status403Forbidden, "mobile_disabled", "اتصال اپ موبایل برای این سایت غیرفعال است.");
        }

        // The key that will bind the device must prove possession of the matching private key
        // before the pairing code is redeemed.
        var proof = proofs.Validate(
            request.Proof,
            request.PublicKey,
            Request.Method,
            MobileRequestUri.Absolute(Request),
            TimeSpan.FromSeconds(options.ProofSkewSeconds),
            clock.UtcNow,
            MobilePairingService.Hash(request.Code),
            out _);
        // Validate returns null when the proof passes and a failure value otherwise. Here the key
        // comes from the request itself, and the pairing code's hash is passed as an extra input
        // alongside method, absolute URI, allowed skew and current time.
        if (proof is not null)
        {
            return Refuse(StatusCodes.Status401Unauthorized, "device_proof_required", MobileProofMessages.Describe(proof.Value));
        }

        // This runs only after the proof has passed, so a request with a bad signature never
        // reaches the pairing-code lookup. A missing or expired code yields null and a 401.
        var redemption = await pairing.FindRedeemableAsync(request.Code, cancellationToken).ConfigureAwait(false);
        if (redemption is null)
        {
            return Refuse(StatusCodes.Status401Unauthorized, "pairing_code_invalid", "کد اتصال معتبر نیست یا اعتبارش تمام شده است. از پنل سایت یک کد تازه بگیرید.");
        }

        // RegisterAsync receives the redemption, the proven public key, the client's own device
        // details and the remote IP, which is null when the connection has none. A failure's own
        // code and message are passed on to the client as a 403.
        var registered = await devices.RegisterAsync(
            redemption,
            request.PublicKey,
            new MobileDeviceDescription(request.DeviceName, request.Platform, request.Model, request.AppVersion),
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            cancellationToken).ConfigureAwait(false);
        if (registered.IsFailure)
        {
            return Refuse(StatusCodes.Status403Forbidden, registered.Error.Code, registered.Error.Message);
        }

        var device = registered.Value;
        // The new session is bound to the device id and key thumbprint, and it copies the device's
        // multi-factor flag.
        var session = await sessions.IssueAsync(new ApiSessionRequest
        {
            UserId = device.UserId,
            MultiFactor = device.MultiFactor,
            Device = new ApiDeviceBinding(device.Id, device.PublicKeyThumbprint)
        }, cancellationToken).ConfigureAwait(false);

        // Unlike the same failure in Token, a session failure here answers 403 with a fixed
        // message instead of a message built from the failure reason.
        if (!session.Succeeded)
        {
            return Refuse(StatusCodes.Status403Forbidden, "session_ended", "این حساب در حال حاضر نمی‌تواند وارد شود.");
        }

        // The account may not be found. Describe then falls back to the device's user id with
        // empty names, so pairing still returns a result.
        var account = await users.FindAsync(device.UserId, cancellationToken).ConfigureAwait(false);
        return ApiOk(new MobilePairResult(
            Describe(device.Id, device.Name, device.PublicKeyThumbprint, device.Platform, device.LastSeenOnUtc),
            Describe(account, device.UserId),
            session.Token!));
    }

    /// <summary>
    /// Issues the first access token for a paired device, or refreshes the one it is holding.
    /// </summary>
    [HttpPost("token")]
    [AllowAnonymous]
    [SkipMobileDeviceProof]
    [EnableRateLimiting("zenvavel-api-refresh")]
    [ProducesResponseType(typeof(ApiResponse<ApiTokenResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Token(MobileTokenRequest? request, CancellationToken cancellationToken)
    {
        if (request is null || !ModelState.IsValid)
        {
            return ApiInvalidBody("امضای دستگاه الزامی است.");
        }

        var options = await settings.GetAsync<MobileAccessSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.Enabled)
        {
            return Refuse(StatusCodes.Status403Forbidden, "mobile_disabled", "اتصال اپ موبایل برای این سایت غیرفعال است.");
        }

        // The body names no device, so the thumbprint is read from the still-unverified proof. It
        // only chooses which stored key to verify with; the proof is then checked against that
        // stored key, not against anything the client supplied.
        var thumbprint = ReadThumbprint(request.Proof);
        var device = thumbprint is null
            ? null
            : await devices.FindLiveByThumbprintAsync(thumbprint, cancellationToken).ConfigureAwait(false);
        // A malformed proof and an unknown or no-longer-live thumbprint both give the same
        // device_revoked answer.
        if (device is null)
        {
            return Refuse(StatusCodes.Status401Unauthorized, "device_revoked", "این دستگاه به سایت متصل نیست. دوباره آن را متصل کنید.");
        }

        // Unlike pairing, no code hash is bound to this proof; that input is null.
        var proof = proofs.Validate(
            request.Proof,
            device.PublicKey,
            Request.Method,
            MobileRequestUri.Absolute(Request),
            TimeSpan.FromSeconds(options.ProofSkewSeconds),
            clock.UtcNow,
            null,
            out _);
        if (proof is not null)
        {
            return Refuse(StatusCodes.Status401Unauthorized, "device_proof_required", MobileProofMessages.Describe(proof.Value));
        }

        // Re-checked on every renewal, so withdrawing the mobile permission stops a device whose
        // credential survived a policy change.
        if (!await users.IsUserGrantedPermissionAsync(device.UserId, "admin.mobile.connect", cancellationToken).ConfigureAwait(false))
        {
            return Refuse(StatusCodes.Status403Forbidden, "mobile_not_permitted", "این حساب اجازهٔ استفاده از اپ موبایل را ندارد.");
        }

        var binding = new ApiDeviceBinding(device.Id, device.PublicKeyThumbprint);
        // An empty or whitespace refresh token asks for a brand-new session, as right after
        // pairing. Otherwise RefreshAsync receives the token together with this device's binding.
        var session = string.IsNullOrWhiteSpace(request.RefreshToken)
            ? await sessions.IssueAsync(new ApiSessionRequest
            {
                UserId = device.UserId,
                MultiFactor = device.MultiFactor,
                Device = binding
            }, cancellationToken).ConfigureAwait(false)
            : await sessions.RefreshAsync(request.RefreshToken, binding, cancellationToken).ConfigureAwait(false);

        // Here a session failure answers 401, and its reason is turned into a message by the
        // ApiSessionFailure overload of Describe.
        if (!session.Succeeded)
        {
            return Refuse(StatusCodes.Status401Unauthorized, "session_ended", Describe(session.Failure));
        }

        // TouchAsync runs only after a token has been obtained, so refused attempts do not record
        // the IP or app version.
        await devices.TouchAsync(device.Id, HttpContext.Connection.RemoteIpAddress?.ToString(), request.AppVersion, cancellationToken).ConfigureAwait(false);
        return ApiOk(session.Token!);
    }

    /// <summary>The signed-in account and the device a native client is talking as.</summary>
    [HttpGet("session")]
    [ProducesResponseType(typeof(ApiResponse<MobileSessionModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Session(CancellationToken cancellationToken)
    {
        // Authentication of the token itself is handled before this action. The device is still
        // looked up live, so a token whose device has since been revoked gets device_revoked.
        var device = await CurrentDeviceAsync(cancellationToken).ConfigureAwait(false);
        if (device is null)
        {
            return Refuse(StatusCodes.Status401Unauthorized, "device_revoked", "این نشست به هیچ دستگاه متصلی تعلق ندارد.");
        }

        var account = await users.FindAsync(device.UserId, cancellationToken).ConfigureAwait(false);
        return ApiOk(new MobileSessionModel(
            Describe(device.Id, device.Name, device.PublicKeyThumbprint, device.Platform, device.LastSeenOnUtc),
            Describe(account, device.UserId)));
    }

    /// <summary>Disconnects the calling device from its side (the website can do the same remotely).</summary>
    [HttpPost("disconnect")]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Disconnect(CancellationToken cancellationToken)
    {
        var device = await CurrentDeviceAsync(cancellationToken).ConfigureAwait(false);
        if (device is null)
        {
            return Refuse(StatusCodes.Status401Unauthorized, "device_revoked", "این نشست به هیچ دستگاه متصلی تعلق ندارد.");
        }

        // The device revokes itself with the reason label disconnected-by-device. The response is
        // a plain ok object rather than a model.
        await devices.RevokeAsync(device.Id, "disconnected-by-device", cancellationToken).ConfigureAwait(false);
        return ApiOk<object>(new { ok = true });
    }

    /// <summary>
    /// The device the presented token was bound to, or <see langword="null"/> when it has since
    /// been disconnected.
    /// </summary>
    private async Task<Domain.MobileDevice?> CurrentDeviceAsync(CancellationToken cancellationToken)
    {
        // A missing or empty claim returns null without a store lookup.
        var thumbprint = User.FindFirstValue("zenvavel:device_jkt");
        return string.IsNullOrEmpty(thumbprint)
            ? null
            : await devices.FindLiveByThumbprintAsync(thumbprint, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the bound key's thumbprint from a proof's (unverified) header, for the single lookup
    /// that chooses which key to verify the proof with.  Returns <see langword="null"/> for a
    /// token that is not a well-formed proof at all.
    /// </summary>
    private static string? ReadThumbprint(string proof)
    {
        // A compact signed token has exactly three dot-separated segments. Input such as a.b or
        // a.b.c.d is rejected before any decoding.
        var parts = proof.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            // The second segment is turned from base64url into standard base64 and padded to a
            // multiple of four. For example, a 10-character segment gives (10+3)/4*4 = 12, so two
            // '=' are added.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(
                Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '='))));

            // Only a top-level jkt property is read. A token without one gives null, which Token
            // treats the same as an unknown device.
            return document.RootElement.TryGetProperty("jkt", out var jkt)
                ? jkt.GetString()
                : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps device fields one to one into the response model shared by Pair and Session.
    /// </summary>
    private static MobileDeviceModel Describe(Guid id, string name, string thumbprint, string platform, DateTimeOffset? lastSeen) => new(
        id,
        name,
        thumbprint,
        platform,
        lastSeen);

    /// <summary>
    /// Used when the directory returns no account: the model keeps the device's user id, with empty
    /// user and display names and no email.
    /// </summary>
    private static MobileAccountModel Describe(UserDirectoryEntry? account, Guid fallbackId) => account is null
        ? new MobileAccountModel(fallbackId, string.Empty, string.Empty, null)
        : new MobileAccountModel(account.Id, account.UserName, account.DisplayName, account.Email);

    /// <summary>
    /// Each named failure gets its own message. Null, and any value not listed, fall to the last,
    /// generic message.
    /// </summary>
    private static string Describe(ApiSessionFailure? failure) => failure switch
    {
        ApiSessionFailure.TokenReused => "این نشست از دو جا استفاده شد و به‌دلیل امنیتی بسته شد. دوباره وارد شوید.",
        ApiSessionFailure.SessionExpired => "مدت این نشست به پایان رسیده است. دوباره وارد شوید.",
        ApiSessionFailure.DeviceMismatch => "این نشست به دستگاه دیگری تعلق دارد.",
        ApiSessionFailure.UserNotFound => "این حساب در دسترس نیست.",
        _ => "نشست معتبر نیست. دوباره وارد شوید."
    };

    /// <summary>
    /// Builds the failure envelope in the current culture. StatusCode is set explicitly because an
    /// ObjectResult without it does not carry the intended error status.
    /// </summary>
    private ObjectResult Refuse(int statusCode, string code, string message) => new(
        ApiResponse<object>.Fail(new ApiError(code, message), CurrentCulture))
    {
        StatusCode = statusCode
    };
}
