using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Web.Security;
using Zenvavel.Platform.Features.Developer.Domain;
using Zenvavel.Platform.Features.Developer.Services;

namespace Zenvavel.Platform.Features.Developer.Controllers;

/// <summary>
/// Where the automated-deployment pipeline presents its developer token (<c>Authorization: Bearer pshd_…</c>)
/// to upload a plugin or theme package. No cookie is involved, so no antiforgery token either; every
/// attempt of a valid token is written to the deployment log.
/// </summary>
[Route("api/developer/packages")]
[IgnoreAntiforgeryToken]
[EnableRateLimiting(RateLimiterPolicies.Developer)]
public sealed class DeveloperDeploymentController(
    DeveloperTokenService tokens,
    DeveloperDeploymentLog log,
    IExtensionManager extensions) : Controller
{
    /// <summary>
    /// The kind comes from the route as an ExtensionKind, and the size limits allow bodies up to
    /// 110,000,000 bytes, about 105 MiB.
    /// </summary>
    [HttpPost("{kind}")]
    [RequestSizeLimit(110_000_000)]
    [RequestFormLimits(MultipartBodyLengthLimit = 110_000_000)]
    public async Task<IActionResult> Upload(ExtensionKind kind, IFormFile? package, CancellationToken cancellationToken)
    {
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var header = Request.Headers.Authorization.ToString();
        // The scheme matches case-insensitively and [7..] drops "Bearer ", which is seven
        // characters. Any other header gives a null secret.
        var secret = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        // A failed authentication returns 401 before anything is logged. Only attempts with a
        // valid token reach the deployment log.
        if (await tokens.AuthenticateAsync(secret, ip, cancellationToken) is not { } token)
        {
            return Unauthorized(new { success = false, message = "توکن توسعه‌دهنده معتبر نیست." });
        }

        Result<Guid> started;
        // A missing or empty file is refused but still recorded as Refused.
        if (package is not { Length: > 0 })
        {
            started = Result.Failure<Guid>(new Error("developer.package_missing", "بستهٔ ZIP را در فیلد package بفرستید."));
        }
        else
        {
            await using var source = package.OpenReadStream();
            started = await extensions.StartUploadOperationAsync(kind, source, package.FileName, cancellationToken);
        }

        // Recorded before answering, so every accepted or refused attempt is logged even when the
        // upload failed to start.
        await log.RecordAsync(new DeveloperDeployment
        {
            TokenId = token.Id, TokenName = token.Name, Kind = "upload", Ip = ip,
            Outcome = started.IsSuccess ? DeveloperDeploymentOutcome.Accepted : DeveloperDeploymentOutcome.Refused,
            Message = started.IsSuccess ? "operation " + started.Value : started.Error.Message,
        }, cancellationToken);

        // 202 carries the operation id; the upload itself continues as that operation.
        return started.IsSuccess
            ? Accepted(new { success = true, operationId = started.Value })
            : BadRequest(new { success = false, message = started.Error.Message });
    }
}
