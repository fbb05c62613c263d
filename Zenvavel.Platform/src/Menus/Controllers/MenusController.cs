/*
 * Serves the admin pages for managing navigation menus, all under admin/menus and gated by the
 * admin.menus.manage permission. The create, locations and delete form actions call
 * MenuAdminService, store a success or error message in TempData and redirect. Invalid create
 * forms redisplay the view with errors instead. The edit screen's tree and settings saves take
 * JSON bodies and reply with a JSON object carrying success and message, so script can report the
 * outcome without a reload. The sources endpoint finds an item source by type and returns
 * candidates to choose from.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Menus.Models;
using Zenvavel.Platform.Features.Menus.Services;

namespace Zenvavel.Platform.Features.Menus.Controllers;

[Area("Admin")]
[Route("admin/menus")]
[RequirePermission("admin.menus.manage")]
[Guide("admin.menus.index")]
public sealed class MenusController : Controller
{
    private readonly MenuAdminService menus;
    private readonly IMenuItemSourceRegistry sourceRegistry;

    public MenusController(MenuAdminService menus, IMenuItemSourceRegistry sourceRegistry)
    {
        this.menus = menus;
        this.sourceRegistry = sourceRegistry;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var items = await menus.GetMenusAsync(cancellationToken);
        return View(items);
    }

    [HttpGet("create")]
    public IActionResult Create()
    {
        return View(new MenuCreateModel());
    }

    [HttpPost("create")]
    public async Task<IActionResult> Create(MenuCreateModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Validation errors redisplay the form and skip the service call. Service failures are
        // added as a form-wide error and also redisplay.
        if (!ModelState.IsValid)
        {
            return View(input);
        }

        var result = await menus.CreateMenuAsync(input, cancellationToken);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(input);
        }

        TempData["Success"] = "منو ایجاد شد. اکنون می‌توانید آیتم‌ها را بکشید و رها کنید.";
        // On success result.Value is used as the new menu's id, so the user lands straight on its
        // editor.
        return RedirectToAction(nameof(Edit), new { id = result.Value });
    }

    [HttpGet("locations")]
    public async Task<IActionResult> Locations(CancellationToken cancellationToken)
    {
        var model = await menus.GetLocationsForManageAsync(cancellationToken);
        return View(model);
    }

    [HttpPost("locations")]
    public async Task<IActionResult> SaveLocations(MenuLocationsSaveRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = await menus.SaveLocationsAsync(request.Assignments, cancellationToken);
        // The TempData key follows the outcome. "Success" holds the fixed message; "Error" holds
        // the service's message. The redirect happens either way.
        TempData[result.IsSuccess ? "Success" : "Error"] =
            result.IsSuccess ? "محل‌های نمایش ذخیره شد." : result.Error.Message;
        return RedirectToAction(nameof(Locations));
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Edit(Guid id, [FromQuery] string? lang, CancellationToken cancellationToken)
    {
        var model = await menus.GetForEditAsync(id, lang, cancellationToken);
        // A null model means no menu with that id, which gives a 404 rather than an empty editor.
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("{id:guid}/tree")]
    public async Task<IActionResult> SaveTree(Guid id, [FromBody] MenuTreeSaveRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The culture being edited comes from the request body, not the query string used by Edit.
        var result = await menus.SaveTreeAsync(id, request.Culture, request, cancellationToken);
        // On success data.nodes carries result.Value for the script to use. On failure data is
        // null and message holds the service error.
        return Json(result.IsSuccess
            ? new { success = true, message = "منو ذخیره شد.", data = (object?)new { nodes = result.Value } }
            : new { success = false, message = result.Error.Message, data = (object?)null });
    }

    [HttpPost("{id:guid}/settings")]
    public async Task<IActionResult> SaveSettings(Guid id, [FromBody] MenuSettingsRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = await menus.SaveSettingsAsync(id, request, cancellationToken);
        return Json(result.IsSuccess
            ? new { success = true, message = "تنظیمات ذخیره شد." }
            : new { success = false, message = result.Error.Message });
    }

    [HttpPost("{id:guid}/delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var result = await menus.DeleteMenuAsync(id, cancellationToken);
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "منو حذف شد." : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }

    [HttpGet("{id:guid}/sources")]
    public async Task<IActionResult> Sources(Guid id, [FromQuery] string? type, [FromQuery] string? q,
        CancellationToken cancellationToken)
    {
        // A missing or unknown type gives an empty JSON array rather than an error, so the picker
        // just shows nothing.
        var provider = sourceRegistry.Find(type ?? string.Empty);
        if (provider is null)
        {
            return Json(Array.Empty<object>());
        }

        // With no query text the provider's 25 most recent candidates are listed. Otherwise a
        // search returns up to 30.
        IReadOnlyList<MenuItemCandidate> candidates = string.IsNullOrWhiteSpace(q)
            ? await provider.GetRecentAsync(25, cancellationToken)
            : await provider.SearchAsync(q, 30, cancellationToken);
        // Only id, label and detail are exposed to the client for each candidate.
        return Json(candidates.Select(candidate => new
        {
            id = candidate.ObjectId,
            label = candidate.Label,
            detail = candidate.Detail
        }));
    }
}
