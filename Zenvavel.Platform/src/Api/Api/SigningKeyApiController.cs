using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Api.Api;

/// <summary>An API signing-key status snapshot (never exposes the secret itself).</summary>
public sealed record ApiSigningKeyModel(bool IsEphemeral, bool AcceptsPreviousKey, DateTimeOffset? RotatedOnUtc);

/// <summary>
/// JSON endpoints for the API signing key: inspect its state and rotate it. Gated by
/// <c>admin.api.manage</c> — rotating the key is an operational decision, not something every
/// caller can trigger.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/system/signing-key")]
[RequirePermission("admin.api.manage")]
public sealed class SigningKeyApiController : ZenvavelApiControllerBase
{
    private readonly IApiSigningKeyManager signingKeys;
    private readonly IActivityLogger activityLogger;

    /// <summary>Creates the controller.</summary>
    public SigningKeyApiController(IApiSigningKeyManager signingKeys, IActivityLogger activityLogger)
    {
        this.signingKeys = signingKeys;
        this.activityLogger = activityLogger;
    }

    /// <summary>The signing key's current state (source, rotation time).</summary>
    [HttpGet("")]
    [ProducesResponseType(typeof(ApiResponse<ApiSigningKeyModel>), StatusCodes.Status200OK)]
    public IActionResult Get()
    {
        // Only the flags and the timestamp are copied into the model; the key material never
        // reaches the response.
        var status = signingKeys.GetStatus();
        return ApiOk<ApiSigningKeyModel>(new ApiSigningKeyModel(
            status.IsEphemeral, status.AcceptsPreviousKey, status.RotatedOnUtc));
    }

    /// <summary>Rotates the key, records the rotation and returns the key's new state.</summary>
    [HttpPost("rotate")]
    [ProducesResponseType(typeof(ApiResponse<ApiSigningKeyModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Rotate(CancellationToken cancellationToken)
    {
        // Rotation can fail and return a message; in that case the 400 is returned before anything
        // is written to the audit log.
        var rotated = await signingKeys.RotateAsync(cancellationToken);
        if (rotated.IsFailure)
        {
            return ApiValidation(rotated.Error.Message);
        }
        // The subject id is a fixed label, so every rotation is recorded against the same subject.
        await activityLogger.LogAsync("api.signing_key.rotated", targetType: "Settings", targetId: "Api:SigningKey");

        // The status is read again after rotation so the returned RotatedOnUtc and
        // AcceptsPreviousKey show the new state.
        var status = signingKeys.GetStatus();
        return ApiOk<ApiSigningKeyModel>(
            new ApiSigningKeyModel(status.IsEphemeral, status.AcceptsPreviousKey, status.RotatedOnUtc));
    }
}
