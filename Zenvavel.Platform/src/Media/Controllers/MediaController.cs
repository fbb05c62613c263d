/*
 * Streams stored media through three GET routes: library items by storage name, files by id under
 * their canonical name, and WebP thumbnails by id and width. Each route opens the content first
 * and returns 404 when the service yields null. It returns 304 when If-None-Match matches its
 * ETag, disposing the already open stream first. Otherwise it sets the ETag and nosniff headers
 * and returns the stream with range support. Cache lifetimes grow from one hour to one day to one
 * year.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Platform.Features.Media.Services;

namespace Zenvavel.Platform.Features.Media.Controllers;

/// <summary>Serves stored media with aggressive caching.</summary>
public sealed class MediaController : Controller
{
    private readonly MediaService media;
    private readonly MediaImageService images;

    public MediaController(MediaService media, MediaImageService images)
    {
        this.media = media;
        this.images = images;
    }

    /// <summary>
    /// Serves a library item by its public storage name under <c>/media/library/</c>.
    /// </summary>
    [HttpGet("/media/library/{**path}")]
    [ResponseCache(Duration = 3600, Location = ResponseCacheLocation.Any)]
    public async Task<IActionResult> ServeLibraryPath(string path, CancellationToken cancellationToken)
    {
        var opened = await media.OpenByStorageNameAsync(path, cancellationToken);
        if (opened is null)
        {
            return NotFound();
        }

        var (file, stream) = opened.Value;
        // The ETag is the content hash in quotes, so a hash of abc123 gives "abc123". When no hash
        // is stored, it falls back to the file id in 32-digit N format.
        var etag = "\"" + (file.ContentHash ?? file.Id.ToString("N")) + "\"";
        // Contains compares each raw header value exactly, so the client must send back the tag
        // exactly as it was issued.
        if (Request.Headers.IfNoneMatch.Contains(etag))
        {
            // The stream was opened before the check, so it must be disposed here because no body
            // will consume it.
            await stream.DisposeAsync();
            return StatusCode(StatusCodes.Status304NotModified);
        }

        Response.Headers.ETag = etag;
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        // The FileStreamResult takes the stream and disposes it after writing, and range
        // processing lets clients resume or seek.
        return File(stream, file.ContentType, enableRangeProcessing: true);
    }

    [HttpGet("/media/{id:guid}/{fileName}")]
    [ResponseCache(Duration = 86400, Location = ResponseCacheLocation.Any)]
    public async Task<IActionResult> Serve(Guid id, string fileName, CancellationToken cancellationToken)
    {
        var opened = await media.OpenAsync(id, cancellationToken);
        if (opened is null)
        {
            return NotFound();
        }

        var (file, stream) = opened.Value;

        // Serve under the canonical name so copied links stay working after any future rename.
        if (!string.Equals(file.FileName, fileName, StringComparison.OrdinalIgnoreCase))
        {
            await stream.DisposeAsync();
            // Redirects with a 301 to the stored name, escaped for the URL. Because the comparison
            // above ignores case, a request for PHOTO.JPG is served directly when the stored name
            // is photo.jpg.
            return RedirectPermanent($"/media/{id}/{Uri.EscapeDataString(file.FileName)}");
        }

        // This uses the same ETag scheme as library items, except that the fallback uses the route
        // id.
        var etag = "\"" + (file.ContentHash ?? id.ToString("N")) + "\"";
        if (Request.Headers.IfNoneMatch.Contains(etag))
        {
            await stream.DisposeAsync();
            return StatusCode(StatusCodes.Status304NotModified);
        }

        Response.Headers.ETag = etag;
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(stream, file.ContentType, enableRangeProcessing: true);
    }

    [HttpGet("/media/{id:guid}/thumbnail/{width:int}/{fileName}")]
    [ResponseCache(Duration = 31536000, Location = ResponseCacheLocation.Any)]
    public async Task<IActionResult> Thumbnail(Guid id, int width, string fileName, CancellationToken cancellationToken)
    {
        // Only the .webp suffix is checked, and the check happens before any lookup. The rest of
        // the requested name is never compared with the stored file.
        if (!fileName.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
        {
            return NotFound();
        }

        var opened = await images.OpenThumbnailAsync(id, width, cancellationToken);
        if (opened is null)
        {
            return NotFound();
        }

        // The tag joins the thumbnail version and the width, so version 7 at width 320 gives
        // "7-320" and each size revalidates separately.
        var etag = $"\"{opened.Value.Version}-{width}\"";
        if (Request.Headers.IfNoneMatch.Contains(etag))
        {
            await opened.Value.Content.DisposeAsync();
            return StatusCode(StatusCodes.Status304NotModified);
        }

        Response.Headers.ETag = etag;
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(opened.Value.Content, opened.Value.ContentType, enableRangeProcessing: true);
    }
}
