/*
 * Serves the admin pages under admin/languages, all behind the admin.languages.manage permission,
 * and passes every read and write to LanguageService. Form posts (Create, Edit) go through Handle,
 * which shows the form again on failure or redirects to Index on success. One-click actions
 * (SetDefault, Enable, Disable, Delete) go through Outcome, which always redirects to Index and
 * leaves the result message in TempData.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Localization.Models;
using Zenvavel.Platform.Features.Localization.Services;

namespace Zenvavel.Platform.Features.Localization.Controllers;

[Area("Admin")]
[Route("admin/languages")]
[RequirePermission("admin.languages.manage")]
[Guide("admin.localization.languages")]
public sealed class LanguagesController : Controller
{
    private readonly LanguageService languages;

    public LanguagesController(LanguageService languages)
    {
        this.languages = languages;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var items = await languages.GetAllAsync(cancellationToken);

        return View(items);
    }

    [HttpGet("create")]
    public IActionResult Create()
    {
        return View(new LanguageEditModel());
    }

    [HttpPost("create")]
    public async Task<IActionResult> Create(LanguageEditModel model, CancellationToken cancellationToken)
    {
        // Invalid input shows the form again with the posted values and their field errors, and
        // the service is not called.
        if (!ModelState.IsValid)
            return View(model);

        var result = await languages.CreateAsync(model, cancellationToken);

        return Handle(result, model, "زبان افزوده شد.");
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Edit(Guid id, CancellationToken cancellationToken)
    {
        var model = await languages.GetForEditAsync(id, cancellationToken);

        // A null from the service means there is no language with that id, so the response is a
        // 404 rather than an empty form.
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("{id:guid}")]
    public async Task<IActionResult> Edit(Guid id, LanguageEditModel model, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
            return View(model);

        var result = await languages.UpdateAsync(id, model, cancellationToken);

        return Handle(result, model, "زبان به‌روزرسانی شد.");
    }

    [HttpPost("{id:guid}/default")]
    public async Task<IActionResult> SetDefault(Guid id, CancellationToken cancellationToken)
    {
        var result = await languages.SetDefaultAsync(id, cancellationToken);

        return Outcome(result, "زبان پیش‌فرض تغییر کرد.");
    }

    [HttpPost("{id:guid}/enable")]
    public async Task<IActionResult> Enable(Guid id, CancellationToken cancellationToken)
    {
        var result = await languages.SetEnabledAsync(id, enabled: true, cancellationToken);

        return Outcome(result, "زبان فعال شد.");
    }

    [HttpPost("{id:guid}/disable")]
    public async Task<IActionResult> Disable(Guid id, CancellationToken cancellationToken)
    {
        var result = await languages.SetEnabledAsync(id, enabled: false, cancellationToken);

        return Outcome(result, "زبان غیرفعال شد.");
    }

    [HttpPost("{id:guid}/delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var result = await languages.DeleteAsync(id, cancellationToken);

        return Outcome(result, "زبان حذف شد.");
    }

    /// <summary>
    /// On failure the error is added under an empty key, so it is a form-wide message rather than
    /// one tied to a field, and the form is shown again with what was typed. On success the message
    /// goes into TempData, which lasts past the redirect, and the browser is sent to Index so a
    /// refresh does not post again.
    /// </summary>
    private IActionResult Handle(Framework.Core.Common.Result result, LanguageEditModel model, string success)
    {
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);

            return View(model);
        }

        TempData["Success"] = success;

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// These actions have no form of their own, so both outcomes return to Index. Only the TempData
    /// key differs: Error for a failure, Success otherwise.
    /// </summary>
    private IActionResult Outcome(Framework.Core.Common.Result result, string success)
    {
        if (result.IsFailure)
            TempData["Error"] = result.Error.Message;
        else
            TempData["Success"] = success;

        return RedirectToAction(nameof(Index));
    }
}
