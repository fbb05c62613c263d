/*
 * Serves the admin pages that list, create, edit and delete roles, passing every operation to the
 * role admin service. Listing needs the view permission and every other action needs the manage
 * permission. A rejected create or edit re-renders the posted input after refilling its permission
 * list. Success, and any delete outcome, is reported through TempData followed by a redirect to
 * the list.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Controllers;

/// <summary>
/// No permission is set on the class, so each action carries its own requirement.
/// </summary>
[Area("Admin")]
[Route("admin/roles")]
[Guide("admin.roles.index")]
public sealed class RolesController(RoleAdminService roles) : Controller
{
    [HttpGet("")]
    [RequirePermission("identity.roles.view")]
    public async Task<IActionResult> Index() => View(await roles.GetRolesAsync());

    [HttpGet("create")]
    [RequirePermission("identity.roles.manage")]
    public IActionResult Create() => View(roles.BuildCreateModel());

    [HttpPost("create")]
    [RequirePermission("identity.roles.manage")]
    public async Task<IActionResult> Create(Platform.Features.Identity.Models.RoleEditModel input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!ModelState.IsValid)
        {
            // The view needs the selectable permissions, which are taken from a fresh create model
            // rather than from the posted input.
            input.Permissions = roles.BuildCreateModel().Permissions;
            return View(input);
        }

        var result = await roles.CreateAsync(input);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            input.Permissions = roles.BuildCreateModel().Permissions;
            return View(input);
        }

        TempData["Success"] = "نقش با موفقیت ایجاد شد.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet("{id:guid}")]
    [RequirePermission("identity.roles.manage")]
    public async Task<IActionResult> Edit(Guid id)
    {
        var model = await roles.GetForEditAsync(id);
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("{id:guid}")]
    [RequirePermission("identity.roles.manage")]
    public async Task<IActionResult> Edit(Guid id, Platform.Features.Identity.Models.RoleEditModel input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The route id must match the posted id. A mismatch returns 400 before anything is read or
        // saved.
        if (id != input.Id)
        {
            return BadRequest();
        }

        if (!ModelState.IsValid)
        {
            // Permissions are reloaded from the stored role. If that role no longer exists, the
            // list is empty rather than null.
            var current = await roles.GetForEditAsync(id);
            input.Permissions = current?.Permissions ?? [];
            return View(input);
        }

        var result = await roles.UpdateAsync(input);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            var current = await roles.GetForEditAsync(id);
            input.Permissions = current?.Permissions ?? [];
            return View(input);
        }

        TempData["Success"] = "نقش با موفقیت به‌روزرسانی شد.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("identity.roles.manage")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Delete has no view of its own. Both outcomes redirect to the list, with a failure shown
        // as the Error message.
        var result = await roles.DeleteAsync(id);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
        }
        else
        {
            TempData["Success"] = "نقش حذف شد.";
        }

        return RedirectToAction(nameof(Index));
    }
}
