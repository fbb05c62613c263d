using Microsoft.AspNetCore.Mvc;

using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Controllers;

/// <summary>Lets an administrator decide what a role is allowed to do <i>inside</i> one panel — without touching the
/// role's grants outside that panel.</summary>
[Area("Admin")]
[Route("admin/roles/panel-access")]
[RequirePermission("identity.roles.manage")]
public sealed class RolePanelAccessController(
    RolePanelAccessService panelAccess,
    RoleAdminService roles,
    IActivityLogger activity) : Controller
{
    /// <summary>Shows the grants this role holds in <paramref name="panel"/>.</summary>
    [HttpGet("")]
    public async Task<IActionResult> Index(Guid? roleId, string? panel, CancellationToken cancellationToken)
    {
        // A null model (unknown role or panel) becomes 404 rather than an empty editor.
        var model = await panelAccess.BuildAsync(roleId, panel, cancellationToken).ConfigureAwait(false);
        return model is null ? NotFound() : View(model);
    }

    /// <summary>Replaces this role's grants for <paramref name="panel"/> with exactly what the form asked for.</summary>
    [HttpPost("")]
    public async Task<IActionResult> Index(Guid roleId, string? panel, [FromForm(Name = "granted")] string[]? granted, CancellationToken cancellationToken)
    {
        // The scope is recomputed here rather than carried in a hidden field: a form can be forged, so the only thing
        // it gets to choose is which of *this panel's* permissions to hold.
        var scope = panelAccess.ScopeFor(panel);

        // A missing "granted" field means the form unchecked everything, so it is sent as an empty
        // set and clears every grant in this panel's scope; grants outside the scope are left to
        // the service.
        var result = await roles.ApplyScopedGrantsAsync(roleId, scope, granted ?? [], cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
            // Both outcomes redirect back with roleId and panel so the same editor reopens.
            return RedirectToAction(nameof(Index), new { roleId, panel });
        }

        await activity.LogAsync("identity.role.panel_access_saved", "Role", roleId.ToString(),
            $"panel={panel}; granted={granted?.Length ?? 0}/{scope.Count}", cancellationToken).ConfigureAwait(false);

        TempData["Success"] = "دسترسی‌های این نقش ذخیره شد.";
        return RedirectToAction(nameof(Index), new { roleId, panel });
    }
}
