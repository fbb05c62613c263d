/*
 * Serves two anonymous endpoints for public form pages. The first accepts a multipart file upload,
 * passes its stream to FormUploadService and returns the stored file's details as JSON. The second
 * returns the cities of a province from FormRegionService. Upload problems come back as JSON with
 * ok set to false, except a non-form body or an unparsable formId, which return 400.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Platform.Features.Forms.Services;

namespace Zenvavel.Platform.Features.Forms.Controllers;

[AllowAnonymous]
public sealed class FormPublicController : Controller
{
  private readonly FormUploadService _uploads;
  private readonly FormRegionService _regions;

  public FormPublicController(FormUploadService uploads, FormRegionService regions)
  {
    _uploads = uploads;
    _regions = regions;
  }

  [HttpPost("/forms/upload")]
  [EnableRateLimiting("zenvavel-form-upload")]
  [RequestSizeLimit(29_360_128L)]
  public async Task<IActionResult> Upload(CancellationToken cancellationToken)
  {
    if (!Request.HasFormContentType)
    {
      return BadRequest();
    }

    var form = await Request.ReadFormAsync(cancellationToken);
    // A missing formId yields a null first value, which TryParse rejects, so a missing id and a
    // malformed id both return 400.
    if (!Guid.TryParse(form["formId"].FirstOrDefault(), out var formId))
    {
      return BadRequest();
    }
    var field = form["field"].FirstOrDefault();
    var file = form.Files.GetFile("file");
    // A zero-length file is rejected in the same way as no file at all.
    if (string.IsNullOrWhiteSpace(field) || file is null || file.Length <= 0)
    {
      return Json(new { ok = false, message = "فایلی دریافت نشد." });
    }

    // The stream is disposed once AcceptAsync returns, so the service must finish reading it
    // before then.
    await using var content = file.OpenReadStream();
    var result = await _uploads.AcceptAsync(
        formId, field, file.FileName, file.Length, content,
        HttpContext.Connection.RemoteIpAddress?.ToString(), cancellationToken);
    return result.IsFailure
        ? Json(new { ok = false, message = result.Error.Message })
        : Json(new
        {
          ok = true,
          file = new
          {
            id = result.Value.Id,
            fileName = result.Value.FileName,
            length = result.Value.Length,
            contentType = result.Value.ContentType
          }
        });
  }

  [HttpGet("/forms/regions/cities")]
  public async Task<IActionResult> Cities(
      [FromQuery] string? province,
      CancellationToken cancellationToken)
  {
    var cities = await _regions.GetCitiesAsync(province, cancellationToken);
    // Lets browsers and shared caches reuse the city list for one hour.
    Response.Headers.CacheControl = "public, max-age=3600";
    return Json(new { cities });
  }
}
