/*
 * Serves the admin pages for translation entries: a filtered, paged list, single and bulk saves,
 * deletion, and JSON export and import. Listing and editing go through TranslationService, while
 * export and import go through the portability service under the "translations" key. Each mutating
 * action answers in one of two ways. AJAX requests get a JSON success or a 422 failure carrying
 * the service's error message. Plain form posts get a TempData message under "Success" or "Error"
 * and a redirect to BackUrl.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Localization.Models;
using Zenvavel.Platform.Features.Localization.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Localization.Controllers;

/// <summary>
/// The route prefix here is the same path BackUrl checks in the Referer, so changing one means
/// changing the other.
/// </summary>
[Area("Admin")]
[Route("admin/translations")]
[RequirePermission("admin.translations.manage")]
[Guide("admin.localization.translations")]
public sealed class TranslationsController : Controller
{
    private readonly TranslationService _translations;
    /// <summary>
    /// Export and import both pass the same "translations" key, which selects what the portability
    /// service reads or writes.
    /// </summary>
    private readonly IPortabilityService _portability;
    private readonly ICultureContext _cultures;

    public TranslationsController(
        TranslationService translations,
        IPortabilityService portability,
        ICultureContext cultures)
    {
        _translations = translations;
        _portability = portability;
        _cultures = cultures;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(
        string? culture,
        string? group,
        string? status,
        string? q,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // Syncs entries before querying, so the list reflects current keys on every page load.
        await _translations.SyncAsync(cancellationToken);
        // A missing status becomes "all", while culture and group stay null. The search text q
        // travels inside Paging, and page and pageSize are passed on unchecked, so page=0 reaches
        // the service as given.
        var query = new TranslationQuery
        {
            Culture = culture,
            Group = group,
            Status = status ?? "all",
            Paging = new PagedQuery { Page = page, PageSize = pageSize, Search = q }
        };
        // The languages from the culture context are passed beside the query, so the service
        // builds the model against them.
        var model = await _translations.GetAsync(query, _cultures.Languages, cancellationToken);
        return View(model);
    }

    [HttpPost("save")]
    public async Task<IActionResult> Save(TranslationEditModel model, CancellationToken cancellationToken)
    {
        // AJAX callers get a JSON validation failure. Plain form posts get a 400 with no redirect.
        if (!ModelState.IsValid)
            return Request.IsAjaxRequest()
                ? this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.")
                : BadRequest();

        // Reached only after model validation passed; the service's own rules can still fail the
        // save.
        var result = await _translations.SaveAsync(model, cancellationToken);
        if (result.IsFailure)
        {
            // AJAX gets a 422 with the service's message. A plain post keeps the message in
            // TempData so the page it returns to can show it.
            if (Request.IsAjaxRequest())
                return this.AjaxFailure(result.Error.Message, StatusCodes.Status422UnprocessableEntity);
            TempData["Error"] = result.Error.Message;
            return Redirect(BackUrl());
        }

        // The AJAX reply echoes Id, Culture and Value, so the caller gets the saved text back.
        return Request.IsAjaxRequest()
            ? this.AjaxSuccess("ترجمه ذخیره شد.", new { model.Id, model.Culture, model.Value })
            : SaveAndRedirect("ترجمه ذخیره شد.");
    }

    [HttpPost("save-many")]
    public async Task<IActionResult> SaveMany(
        string culture,
        [FromForm] Dictionary<Guid, string> values,
        CancellationToken cancellationToken)
    {
        // A null binding becomes an empty dictionary, which the service reports as zero saved,
        // giving the "nothing to save" message.
        var result = await _translations.SaveManyAsync(culture, values ?? new Dictionary<Guid, string>(), cancellationToken);
        if (result.IsFailure)
        {
            if (Request.IsAjaxRequest())
                return this.AjaxFailure(result.Error.Message, StatusCodes.Status422UnprocessableEntity);
            TempData["Error"] = result.Error.Message;
            return Redirect(BackUrl());
        }

        // result.Value is the number saved. For example, 3 gives a message with the count, and 0
        // gives the no-change message instead.
        var message = result.Value == 0 ? "تغییری برای ذخیره وجود نداشت." : $"{result.Value} ترجمه ذخیره شد.";
        return Request.IsAjaxRequest()
            ? this.AjaxSuccess(message, new { saved = result.Value })
            : SaveAndRedirect(message);
    }

    [HttpPost("delete")]
    public async Task<IActionResult> Delete([FromForm] Guid id, CancellationToken cancellationToken)
    {
        // The delete runs before the request kind is checked, so both AJAX and plain posts perform
        // it.
        var result = await _translations.DeleteAsync(id, cancellationToken);
        // AJAX responses carry the outcome directly. Plain posts pass it through TempData and
        // redirect back.
        if (Request.IsAjaxRequest())
        {
            return result.IsSuccess
                ? this.AjaxSuccess("عبارت حذف شد.")
                : this.AjaxFailure(result.Error.Message, StatusCodes.Status422UnprocessableEntity);
        }

        if (result.IsSuccess)
            TempData["Success"] = "عبارت حذف شد.";
        else
            TempData["Error"] = result.Error.Message;
        return Redirect(BackUrl());
    }

    [HttpGet("export")]
    public async Task<IActionResult> Export(string? culture, CancellationToken cancellationToken)
    {
        // A null culture is passed to the export as is.
        var result = await _portability.ExportAsync("translations", culture, cancellationToken);
        // Any export failure, whatever its cause, is reported as 404.
        return result.IsFailure
            ? NotFound()
            : File(result.Value.Content, "application/json; charset=utf-8", result.Value.FileName);
    }

    [HttpPost("import")]
    public async Task<IActionResult> Import(TranslationImportModel model, CancellationToken cancellationToken)
    {
        // A null model throws here, before validation state is looked at.
        ArgumentNullException.ThrowIfNull(model);
        if (!ModelState.IsValid)
            return Request.IsAjaxRequest()
                ? this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.")
                : BadRequest();

        // Overwrite true maps to Replace and false to Append. The arguments dictionary ignores key
        // case, so a lookup of "Culture" also finds the "culture" entry.
        var result = await _portability.ImportAsync(
            "translations",
            model.Json,
            new PortableImportOptions
            {
                Mode = model.Overwrite ? PortableImportMode.Replace : PortableImportMode.Append,
                Arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["culture"] = model.Culture
                }
            },
            cancellationToken);
        if (result.IsFailure)
        {
            if (Request.IsAjaxRequest())
                return this.AjaxFailure(result.Error.Message, StatusCodes.Status422UnprocessableEntity);
            TempData["Error"] = result.Error.Message;
            return Redirect(BackUrl());
        }

        // The reported number is the count of items the import returned.
        var message = $"{result.Value.Count} ترجمه وارد شد.";
        return Request.IsAjaxRequest()
            ? this.AjaxSuccess(message, new { imported = result.Value.Count })
            : SaveAndRedirect(message);
    }

    /// <summary>
    /// Shared by Save, SaveMany and Import for plain-post success. It stores the message under
    /// "Success", then redirects the same way failures do.
    /// </summary>
    private IActionResult SaveAndRedirect(string message)
    {
        TempData["Success"] = message;
        return Redirect(BackUrl());
    }

    /// <summary>
    /// Returns to the referring page only when it is on the same host and under
    /// /admin/translations, keeping its query such as filters and page. Otherwise, or when there is
    /// no Referer, it goes to the list root. Only the path and query are used, so a redirect never
    /// leaves the site.
    /// </summary>
    private string BackUrl()
    {
        // Example: a same-host Referer with path /admin/translations and query ?culture=fa&page=3
        // yields /admin/translations?culture=fa&page=3. A Referer from another host, from another
        // admin path, or one that is not an absolute URL, fails the check.
        if (Uri.TryCreate(Request.Headers.Referer.ToString(), UriKind.Absolute, out var referer)
            && string.Equals(referer.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase)
            && referer.AbsolutePath.StartsWith("/admin/translations", StringComparison.OrdinalIgnoreCase))
            return referer.PathAndQuery;
        // Also used when the Referer header is empty, since an empty string is not an absolute
        // URI.
        return "/admin/translations";
    }
}
