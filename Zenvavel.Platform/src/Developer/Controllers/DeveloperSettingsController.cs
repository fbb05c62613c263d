using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Developer.Models;
using Zenvavel.Platform.Features.Developer.Services;

namespace Zenvavel.Platform.Features.Developer.Controllers;

/// <summary>
/// The Developer page under Settings: developer tokens (issued, listed, revoked; a new secret is shown once,
/// on the answer to its issue) and the trusted signing keys, with the recent deployments.
/// </summary>
[Area("Admin")]
[Route("admin/settings/developer")]
[RequirePermission(DeveloperPermissions.Manage)]
public sealed class DeveloperSettingsController(
    DeveloperTokenService tokens,
    DeveloperKeyService keys,
    DeveloperDeploymentLog deployments) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken) =>
        View(await BuildAsync(null, cancellationToken));

    /// <summary>Issues a token and answers with the page itself, the only place its secret is ever shown.</summary>
    [HttpPost("tokens")]
    public async Task<IActionResult> Issue(string name, int? lifetimeDays, CancellationToken cancellationToken)
    {
        // A null, zero or negative lifetime passes a null lifetime to the service.
        var issued = await tokens.IssueAsync(name, lifetimeDays > 0 ? TimeSpan.FromDays(lifetimeDays.Value) : null, cancellationToken);
        if (issued.IsFailure)
        {
            // A failure redirects with the error in TempData, so no secret exists to show.
            return Done(issued, null);
        }

        // Rendered directly rather than redirected, so the secret is never put in TempData or a
        // URL. It appears only in this response.
        return View(nameof(Index), await BuildAsync(issued.Value.Secret, cancellationToken));
    }

    [HttpPost("tokens/{id:guid}/revoke")]
    public async Task<IActionResult> Revoke(Guid id, CancellationToken cancellationToken) =>
        Done(await tokens.RevokeAsync(id, cancellationToken), "توکن باطل شد.");

    [HttpPost("keys")]
    public async Task<IActionResult> AddKey(string? label, string publicKeyPem, CancellationToken cancellationToken) =>
        Done(await keys.AddAsync(label, publicKeyPem ?? string.Empty, cancellationToken), "کلید ثبت شد.");

    [HttpPost("keys/remove")]
    public async Task<IActionResult> RemoveKey(string fingerprint, CancellationToken cancellationToken) =>
        Done(await keys.RemoveAsync(fingerprint ?? string.Empty, cancellationToken), "کلید حذف شد.");

    private IActionResult Done(Result result, string? success)
    {
        // TempData["Success"] holds the success text, and TempData["Error"] holds the failure
        // message.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? success : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// The origin comes from the current request's scheme and host. Only the 50 most recent
    /// deployments are listed.
    /// </summary>
    private async Task<DeveloperSettingsViewModel> BuildAsync(string? issuedSecret, CancellationToken cancellationToken) => new()
    {
        SiteOrigin = Request.Scheme + "://" + Request.Host,
        Tokens = await tokens.ListAsync(cancellationToken),
        Keys = keys.List(),
        Deployments = await deployments.RecentAsync(50, cancellationToken),
        IssuedSecret = issuedSecret,
    };
}
