using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Runtime;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Web.Storage;

/// <summary>
/// Binds the public chunked-upload endpoints to the registered upload store.
/// The controller owns protocol negotiation and caller identity only: domain
/// policies own size and collection rules, while the store owns atomic session
/// progression and byte persistence. The route is an allow-list and never
/// accepts a provider key, so clients cannot select an arbitrary container.
/// </summary>
[Route("upload")]
public sealed class ChunkedUploadController(
    IChunkedUploadStore uploads,
    IChunkedUploadPolicyRegistry policies,
    IPermissionChecker permissions,
    ICurrentUser currentUser,
    IVisitorContext visitor) : Controller
{
    /// <summary>
    /// Starts a session for an allow-listed container. The container name from the body only picks
    /// a registered policy; an unknown name is 404 before any identity check runs.
    /// </summary>
    [HttpPost("session")]
    public async Task<IActionResult> Begin([FromBody] BeginUploadModel model, CancellationToken cancellationToken)
    {
        if (model is null || string.IsNullOrWhiteSpace(model.Container))
        {
            return Failed(ChunkedUploadErrors.InvalidRequest);
        }

        var policy = policies.Find(model.Container);
        if (policy is null)
        {
            return NotFound(new { success = false, message = ChunkedUploadErrors.NotFound.Message });
        }

        // Identity and permission are resolved before the size check, so a caller with no access
        // gets 403 rather than learning the container's size limit.
        var owner = await ResolveOwnerAsync(policy, cancellationToken);
        if (owner is null)
        {
            return Forbid();
        }

        // A MaxSizeBytes of zero or less means the policy sets no limit here; the store still
        // receives the declared size and the allowed content types.
        if (policy.MaxSizeBytes > 0 && model.TotalSizeBytes > policy.MaxSizeBytes)
        {
            return Failed(ChunkedUploadErrors.TooLarge);
        }

        var result = await uploads.BeginAsync(new ChunkedUploadRequest
        {
            Container = policy.Container,
            FileName = model.FileName,
            TotalSizeBytes = model.TotalSizeBytes,
            ContentType = model.ContentType,
            OwnerKey = owner,
            AllowedContentTypes = policy.AllowedContentTypes,
        }, cancellationToken);

        // The store's failure codes are mapped by Failed, so NotFound, Forbidden and TooLarge keep
        // their own status codes.
        return result.IsFailure ? Failed(result.Error) : Ok(Describe(result.Value));
    }

    /// <summary>
    /// Follow-up requests carry no container, so only the session id and the re-derived owner key
    /// scope the lookup.
    /// </summary>
    [HttpGet("{sessionId:guid}")]
    public async Task<IActionResult> Status(Guid sessionId, CancellationToken cancellationToken)
    {
        var owner = OwnerKey();
        if (owner is null)
        {
            return Forbid();
        }

        var result = await uploads.GetAsync(sessionId, owner, cancellationToken);
        return result.IsSuccess ? Ok(Describe(result.Value)) : Failed(result.Error);
    }

    [HttpPut("{sessionId:guid}")]
    public async Task<IActionResult> Append(Guid sessionId, [FromQuery] long offset, CancellationToken cancellationToken)
    {
        var owner = OwnerKey();
        if (owner is null)
        {
            return Forbid();
        }

        // A negative offset is refused here. Whether the offset matches what the store has already
        // received is checked by the store.
        if (offset < 0)
        {
            return Failed(ChunkedUploadErrors.InvalidRequest);
        }

        // The raw request body is the chunk, and the store reads it directly; the offset is where
        // the client believes the chunk starts.
        var result = await uploads.AppendAsync(sessionId, owner, offset, Request.Body, cancellationToken);
        if (result.IsFailure)
        {
            // 409 carries the authoritative next offset in the body, which is
            // what lets a client resume instead of restarting the upload.
            return result.Error.Code == ChunkedUploadErrors.OffsetMismatch(0).Code
                ? Conflict(new { success = false, code = result.Error.Code, message = result.Error.Message })
                : Failed(result.Error);
        }

        return Ok(Describe(result.Value));
    }

    [HttpPost("{sessionId:guid}/complete")]
    public async Task<IActionResult> Complete(Guid sessionId, CancellationToken cancellationToken)
    {
        var owner = OwnerKey();
        if (owner is null)
        {
            return Forbid();
        }

        // Only the caller that began the session can finalize it; the response gives the provider
        // and key under which the bytes were stored.
        var result = await uploads.CompleteAsync(sessionId, owner, cancellationToken);
        if (result.IsFailure)
        {
            return Failed(result.Error);
        }

        var stored = result.Value;
        return Ok(new
        {
            success = true,
            providerId = stored.ProviderId,
            key = stored.Key,
            sizeBytes = stored.SizeBytes,
            contentType = stored.ContentType,
            sha256 = stored.Sha256,
        });
    }

    [HttpDelete("{sessionId:guid}")]
    public async Task<IActionResult> Abandon(Guid sessionId, CancellationToken cancellationToken)
    {
        var owner = OwnerKey();
        // The same owner rule applies to abandoning a session. Any failure from the store goes
        // through the shared status mapping.
        return owner is null
            ? Forbid()
            : (await uploads.AbandonAsync(sessionId, owner, cancellationToken)) switch
            {
                { IsSuccess: true } => Ok(new { success = true }),
                var failed => Failed(failed.Error),
            };
    }

    /// <summary>
    /// Anonymous uploads are admitted only when the container opts in AND the
    /// request carries a resolved, non-empty visitor identifier — never a
    /// client-supplied one. Authenticated callers are bound to the user id.
    /// </summary>
    private async Task<string?> ResolveOwnerAsync(ChunkedUploadPolicy policy, CancellationToken cancellationToken)
    {
        // A signed-in user always takes the user namespace, even when a visitor id is also
        // present, so OwnerKey re-derives the same key later.
        if (currentUser is { IsAuthenticated: true, UserId: { } userId })
        {
            var requiredPermission = policy.RequiredPermission;
            // An empty or null RequiredPermission means any signed-in user is accepted.
            if (requiredPermission is { Length: > 0 } && !await permissions.IsGrantedAsync(requiredPermission, cancellationToken))
            {
                return null;
            }

            // "N" formats the Guid as 32 hex digits with no hyphens, so the key has the form "u:"
            // followed by those digits.
            return "u:" + userId.ToString("N");
        }

        if (!policy.AllowAnonymous)
        {
            return null;
        }

        var visitorId = visitor.VisitorId;
        // An empty Guid means no visitor was resolved, and that is treated as having no identity.
        return visitorId == Guid.Empty ? null : "v:" + visitorId.ToString("N");
    }

    /// <summary>
    /// Re-derives the caller identity for the follow-up requests. Both
    /// namespaces are disjoint, so a session can only ever be reached by the
    /// caller that began it.
    /// </summary>
    private string? OwnerKey()
    {
        // OwnerKey does not look at the policy's anonymous flag. Anonymous access is enforced only
        // at Begin, and later calls depend on the store matching the key.
        if (currentUser is { IsAuthenticated: true, UserId: { } userId })
        {
            return "u:" + userId.ToString("N");
        }

        var visitorId = visitor.VisitorId;
        return visitorId == Guid.Empty ? null : "v:" + visitorId.ToString("N");
    }

    private static object Describe(ChunkedUploadSession session) => new
    {
        success = true,
        sessionId = session.Id,
        fileName = session.FileName,
        contentType = session.ContentType,
        totalSizeBytes = session.TotalSizeBytes,
        receivedBytes = session.ReceivedBytes,
        isComplete = session.IsComplete,
        expiresOnUtc = session.ExpiresOnUtc,
    };

    /// <summary>
    /// Codes that are not listed become 400. OffsetMismatch is handled separately in Append so that
    /// it returns 409 instead.
    /// </summary>
    private IActionResult Failed(Error error) => error.Code switch
    {
        var code when code == ChunkedUploadErrors.NotFound.Code => NotFound(new { success = false, code, message = error.Message }),
        var code when code == ChunkedUploadErrors.Forbidden.Code => StatusCode(StatusCodes.Status403Forbidden, new { success = false, code, message = error.Message }),
        var code when code == ChunkedUploadErrors.TooLarge.Code => StatusCode(StatusCodes.Status413PayloadTooLarge, new { success = false, code, message = error.Message }),
        _ => BadRequest(new { success = false, code = error.Code, message = error.Message }),
    };
}
