/*
 * Accepts anonymous, rate-limited multipart posts of at most 512 KB and reads the target form id
 * from FormId. The remaining values, with client IP, user agent and referer, go to
 * FormSubmissionService. The outcome is flashed in TempData and the browser is redirected.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Platform.Features.Forms.Models;
using Zenvavel.Platform.Features.Forms.Services;

namespace Zenvavel.Platform.Features.Forms.Controllers;

/// <summary>
/// Public submission endpoint. Plain <c>multipart/form-data</c> POST of a
/// site-wide form (one carrying its own hidden <c>FormId</c>). The result is
/// surfaced through TempData (it survives the redirect-after-POST).
/// </summary>
[AllowAnonymous]
public sealed class FormSubmitController(FormSubmissionService submissions) : Controller
{
    private readonly FormSubmissionService _submissions = submissions;

    [HttpPost("/forms/submit")]
    [EnableRateLimiting("zenvavel-form-submit")]
    [RequestSizeLimit(512 * 1024)]
    public async Task<IActionResult> Submit(CancellationToken cancellationToken)
    {
        if (!Request.HasFormContentType)
        {
            return BadRequest();
        }

        var read = await Request.ReadFormAsync(cancellationToken);
        // A missing or malformed FormId returns 400 before any service call. If FormId was posted
        // more than once, only its first value is used.
        if (!Guid.TryParse(read["FormId"].FirstOrDefault(), out var formId))
        {
            return BadRequest();
        }

        // Everything except the routing field and infrastructure entries
        // prefixed with "__" is the posted values.
        var posted = FormPostedValues.FromPairs(read
            .Where(field => !field.Key.Equals("FormId", StringComparison.Ordinal)
                && !field.Key.StartsWith("__", StringComparison.Ordinal))
            .Select(field => new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IReadOnlyList<string>>(
                field.Key,
                field.Value.Where(value => value is not null).Select(value => value!).ToArray())));

        var result = await _submissions.SubmitAsync(
            formId, posted,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            Request.Headers.UserAgent.ToString(),
            Request.Headers.Referer.ToString(),
            cancellationToken);

        if (!result.Success)
        {
            TempData["FormError"] = result.Message;
            return RedirectBack(formId);
        }

        // A successful result that carries a RedirectUrl goes there after EnsureUnderSite, and no
        // success message is set.
        if (!string.IsNullOrEmpty(result.RedirectUrl))
        {
            return LocalRedirect(Framework.Web.Ui.SiteLink.EnsureUnderSite(Request, result.RedirectUrl));
        }

        // If the service gives no message, the success note falls back to a fixed confirmation
        // text.
        TempData["FormSuccess"] = result.Message ?? "پیام شما ثبت شد.";
        return RedirectBack(formId);
    }

    private IActionResult RedirectBack(Guid formId)
    {
        var referer = Request.Headers.Referer.ToString();
        if (!string.IsNullOrEmpty(referer)
            && Uri.TryCreate(referer, UriKind.Absolute, out var uri)
            && string.Equals(uri.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase))
        {
            return LocalRedirect(Framework.Web.Ui.SiteLink.EnsureUnderSite(Request, uri.PathAndQuery) + $"#form-{formId}");
        }

        return LocalRedirect(Framework.Web.Ui.SiteLink.EnsureUnderSite(Request, "/"));
    }
}
