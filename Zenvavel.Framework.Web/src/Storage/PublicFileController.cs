using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Web.Storage;

/// <summary>
/// Serves files completed into a declared public container (see <see cref="IChunkedUploadStore"/>). The
/// body is streamed from whichever registered <see cref="IFileStorageProvider"/>
/// owns the object, so local disks and cloud buckets are reached through the
/// same route.
/// </summary>
/// <remarks>
/// The content type and the permission are never taken from the URL. The type
/// comes from the declared container and the object name
/// (see <see cref="PublicFileContainer.ContentType" />). Visibility comes from the
/// container rather than authorization attributes, because the asset is public:
/// guessing a valid name grants access to the bytes and nothing else.
/// </remarks>
[Route("files")]
public sealed class PublicFileController(IFileStore fileStore, IPublicFileContainerRegistry containers) : Controller
{
    /// <summary>Revalidations are skipped because every name embeds a content hash.</summary>
    private const int MaxAgeSeconds = 31_536_000;

    /// <summary>
    /// Nothing in the route is trusted as a type or a permission. The container must be declared,
    /// and sha256 must be 64 lowercase hex characters; anything else is 404.
    /// </summary>
    [HttpGet("{container}/{providerId}/{sha256}/{name}")]
    public async Task<IActionResult> Get(string container, string providerId, string sha256, string name, CancellationToken cancellationToken)
    {
        var declared = containers.Find(container);
        if (declared is null || !IsHex(sha256))
        {
            return NotFound();
        }

        // The ETag is the quoted hash. Since the name is built from the content, a matching hash
        // means the bytes are the same, so no store lookup is needed.
        var etag = "\"" + sha256 + "\"";
        // The match is an exact ordinal comparison of each header value. A comma-joined list or a
        // weak W/ tag will not match and falls through to a full read.
        if (Request.Headers.IfNoneMatch.Any(value => string.Equals(value, etag, StringComparison.Ordinal)))
        {
            ApplyCacheHeaders(etag);
            return StatusCode(StatusCodes.Status304NotModified);
        }

        // The object key is derived by the declared container from the hash and the name, and
        // providerId selects the registered provider. Any failure to open is reported as 404.
        var result = await fileStore.OpenReadAsync(providerId, declared.KeyFor(sha256, name), cancellationToken);
        if (result.IsFailure)
        {
            return NotFound();
        }

        ApplyCacheHeaders(etag);
        // Range processing lets clients resume or seek through large public files.
        return File(result.Value, declared.ContentType(name), enableRangeProcessing: true);
    }

    private void ApplyCacheHeaders(string etag)
    {
        Response.Headers.ETag = etag;
        // A max-age of 31,536,000 seconds is 365 days. Adding immutable stops revalidation, which
        // holds only because the name changes whenever the content changes.
        Response.Headers.CacheControl = $"public, max-age={MaxAgeSeconds}, immutable";
        Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.Vary] =
            Microsoft.Net.Http.Headers.HeaderNames.AcceptEncoding;
    }

    private static bool IsHex(string value)
    {
        // This is the length of a SHA-256 digest in hex. Uppercase is rejected, so each hash has
        // exactly one URL form.
        if (value is not { Length: 64 })
        {
            return false;
        }

        foreach (var character in value)
        {
            var isDigit = character is >= '0' and <= '9';
            var isLower = character is >= 'a' and <= 'f';
            if (!isDigit && !isLower)
            {
                return false;
            }
        }

        return true;
    }
}
