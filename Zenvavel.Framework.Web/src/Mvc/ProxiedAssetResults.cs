/*
 * Serves in-memory bytes with a content-derived ETag and private caching, and returns 304 Not
 * Modified when the request already presents that tag.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Framework.Web.Mvc;

public static class ProxiedAssetResults
{
    public static IActionResult ProxiedAsset(
        this ControllerBase controller,
        byte[] content,
        string contentType,
        TimeSpan maxAge)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(content);

        // The tag is the first 16 SHA-256 bytes as 32 lowercase hex characters in quotes, so
        // identical content always yields the same tag.
        var hash = SHA256.HashData(content);
        var etag = "\"" + Convert.ToHexString(hash.AsSpan(0, 16))
            .ToLowerInvariant() + "\"";
        var response = controller.Response;

        // Fractional seconds are truncated: a maxAge of 90.9 s becomes max-age=90.
        response.Headers.CacheControl =
            "private, max-age=" +
            ((long)maxAge.TotalSeconds).ToString(CultureInfo.InvariantCulture);
        response.Headers.ETag = etag;

        // The headers are set before this check, so they also go out with a 304; an If-None-Match
        // value matches only when it equals the quoted tag exactly.
        if (controller.Request.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.IfNoneMatch, out var values) &&
            values.Any(value => string.Equals(value, etag, StringComparison.Ordinal)))
        {
            return new StatusCodeResult(StatusCodes.Status304NotModified);
        }

        return new FileContentResult(content, contentType);
    }
}
