/*
 * Serves the admin page-management screens under admin/pages: listing, creating and editing pages,
 * quick and bulk edits, and trash handling. Reads go to the query service or PageService. Editor
 * saves go through PageService. List-side changes go through the command service. Each successful
 * change writes an activity entry. It then either returns JSON for AJAX requests or sets a
 * TempData message and redirects. Failed form posts re-render the Edit view through
 * PreparedViewAsync, which drops the posted password before the model is rebuilt.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Platform.Features.Pages.Controllers;

[Area("Admin")]
[Route("admin/pages")]
[Guide("admin.pages.index")]
public sealed class PagesController : Controller
{
    /// <summary>
    /// Upper bound in bytes for the create and edit posts, about 8.1 MiB (8,512,000 / 1,048,576).
    /// The framework rejects larger bodies before the action runs.
    /// </summary>
    private const int MaxRequestBytes = 8_512_000;
    /// <summary>
    /// _pages handles editor models and saves, _queries builds the list screen, and _commands runs
    /// quick edit, bulk and trash operations.
    /// </summary>
    private readonly PageService _pages;
    private readonly PageAdminQueryService _queries;
    private readonly PageAdminCommandService _commands;
    private readonly ICultureContext _culture;
    private readonly IPermissionChecker _permissionChecker;
    private readonly IActivityLogger _activityLogger;

    public PagesController(
        PageService pages,
        PageAdminQueryService queries,
        PageAdminCommandService commands,
        ICultureContext cultureContext,
        IPermissionChecker permissionChecker,
        IActivityLogger activityLogger)
    {
        _pages = pages;
        _queries = queries;
        _commands = commands;
        _culture = cultureContext;
        _permissionChecker = permissionChecker;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    [RequirePermission("content.pages.view")]
    public async Task<IActionResult> Index(
        [FromQuery] int page = 1,
        [FromQuery] string? search = null,
        [FromQuery] string? sort = null,
        [FromQuery] bool sortDesc = true,
        [FromQuery] string? status = null,
        [FromQuery] Guid? authorId = null,
        CancellationToken cancellationToken = default)
    {
        // Sorting is descending unless sortDesc=false is sent. Status and authorId are list
        // filters passed alongside the paged query rather than inside it.
        var model = await _queries.GetIndexAsync(new PagedQuery { Page = page, Search = search, Sort = sort, SortDescending = sortDesc }, status, authorId, cancellationToken);
        return View(model);
    }

    [Guide("admin.pages.edit")]
    [HttpGet("create")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        var model = await _pages.CreateModelAsync(cancellationToken);
        // The new-page form reuses the Edit view, and a null model from the service becomes a 404.
        return model is null ? NotFound() : View("Edit", model);
    }

    [HttpPost("create")]
    [RequirePermission("content.pages.manage")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Create(PageEditorModel input, [FromForm] string? intent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Identity and concurrency fields are cleared so whatever the form posted for them is
        // ignored and the service always receives an unsaved page.
        input.Id = Guid.Empty;
        input.TranslationId = Guid.Empty;
        input.RowVersion = null;
        if (!ModelState.IsValid)
        {
            // AJAX callers get a JSON validation failure instead of the re-rendered form.
            if (Request.IsAjaxRequest()) return this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.");
            return await PreparedViewAsync(input, false, cancellationToken);
        }

        var result = await _pages.CreateAsync(input, intent, cancellationToken);
        if (result.IsFailure)
        {
            // The service error is added as a model-level error so the re-rendered view shows it.
            // AJAX callers receive the same message as a 422 response instead.
            ModelState.AddModelError(string.Empty, result.Error.Message);
            if (Request.IsAjaxRequest()) return this.AjaxFailure(result.Error.Message, statusCode: StatusCodes.Status422UnprocessableEntity);
            return await PreparedViewAsync(input, false, cancellationToken);
        }

        // The activity name and message depend on intent. With created set to true, a plain save
        // or a save-draft is logged as page.created.
        var outcome = DescribeSave(intent, input.RequestedStatus, true);
        await _activityLogger.LogAsync(outcome.Activity, nameof(Page), result.Value.ToString());
        // result.Value is the new page id. It keys the log entry, the AJAX payload and the
        // redirect to the page's edit screen.
        if (Request.IsAjaxRequest()) return await AjaxSaveResponseAsync(result.Value, input.EditCulture, outcome.Message, true, cancellationToken);
        TempData["Success"] = outcome.Message;
        // Redirecting after the post keeps a browser refresh from re-posting the form. lang is
        // left out when the culture is the default one.
        return RedirectToAction(nameof(Edit), new { id = result.Value, lang = QueryLang(input.EditCulture) });
    }

    [Guide("admin.pages.edit")]
    [HttpGet("{id:guid}")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> Edit(Guid id, [FromQuery] string? lang, CancellationToken cancellationToken)
    {
        var model = await _pages.GetForEditAsync(id, lang, cancellationToken);
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("{id:guid}")]
    [RequirePermission("content.pages.manage")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Edit(Guid id, PageEditorModel input, [FromForm] string? intent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The route id and the posted Id must match, otherwise the request is rejected before
        // validation.
        if (id != input.Id) return BadRequest();
        if (!ModelState.IsValid)
        {
            if (Request.IsAjaxRequest()) return this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.");
            return await PreparedViewAsync(input, false, cancellationToken);
        }

        var result = await _pages.UpdateAsync(input, intent, cancellationToken);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            if (Request.IsAjaxRequest())
            {
                object? data = null;
                var statusCode = StatusCodes.Status422UnprocessableEntity;
                // A concurrency conflict returns 409 with the page's current row version, which is
                // reloaded through PrepareAsync, so the client can retry with it. data stays null
                // if that reload yields nothing. Other failures are 422 with no data.
                if (result.Error.Code == "page.concurrency_conflict")
                {
                    statusCode = StatusCodes.Status409Conflict;
                    var current = await _pages.PrepareAsync(input, true, cancellationToken);
                    data = current is null ? null : new { rowVersion = current.RowVersion };
                }

                return this.AjaxFailure(result.Error.Message, statusCode, data);
            }

            // On a conflict the re-rendered form is prepared with refreshConcurrencyToken set to
            // true. Other errors pass false.
            return await PreparedViewAsync(input, result.Error.Code == "page.concurrency_conflict", cancellationToken);
        }

        var outcome = DescribeSave(intent, input.RequestedStatus, false);
        // Logged against the route id, which equals input.Id after the check above.
        await _activityLogger.LogAsync(outcome.Activity, nameof(Page), id.ToString());
        if (Request.IsAjaxRequest()) return await AjaxSaveResponseAsync(id, input.EditCulture, outcome.Message, false, cancellationToken);
        TempData["Success"] = outcome.Message;
        return RedirectToAction(nameof(Edit), new { id, lang = QueryLang(input.EditCulture) });
    }

    [HttpGet("{id:guid}/seo-content")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> SeoContent(Guid id, [FromQuery] Guid translationId, CancellationToken cancellationToken)
    {
        // A null summary is returned as a JSON 404 failure. Otherwise the summary fields are
        // returned in camelCase with an empty message.
        var summary = await _pages.GetBuilderContentAsync(id, translationId, cancellationToken);
        return summary is null
            ? this.AjaxFailure("این برگه محتوای صفحه‌ساز ندارد.", statusCode: StatusCodes.Status404NotFound)
            : this.AjaxSuccess(string.Empty, new
            {
                plainText = summary.PlainText,
                headings = summary.Headings,
                internalLinks = summary.InternalLinks,
                externalLinks = summary.ExternalLinks,
                wordCount = summary.WordCount,
                imageCount = summary.ImageCount,
                imagesWithoutAlt = summary.ImagesWithoutAlt,
                widgetCount = summary.WidgetCount
            });
    }

    [HttpPost("{id:guid}/quick-edit")]
    [RequirePermission("content.pages.manage")]
    public async Task<IActionResult> QuickEdit(Guid id, PageQuickEditModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (id != input.Id) return BadRequest();
        // Quick edit is posted from the list. Both failure and success are therefore reported
        // through TempData and return to the list rather than rendering a form.
        if (!ModelState.IsValid) { TempData["Error"] = "اطلاعات ویرایش سریع معتبر نیست."; return ReturnToList(input.ReturnUrl); }
        var result = await _commands.QuickEditAsync(input, cancellationToken);
        if (result.IsSuccess) { await _activityLogger.LogAsync("page.quick_updated", nameof(Page), id.ToString()); TempData["Success"] = "برگه با موفقیت ویرایش شد."; } else TempData["Error"] = result.Error.Message;
        return ReturnToList(input.ReturnUrl);
    }

    [HttpPost("bulk")]
    [RequirePermission("content.pages.view")]
    public async Task<IActionResult> Bulk(PageBulkActionModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The route attribute only requires view permission, so every bulk action additionally
        // needs the delete permission. Without it the request is forbidden before the input is
        // validated.
        if (!await _permissionChecker.IsGrantedAsync("content.pages.delete", cancellationToken)) return Forbid();
        if (!ModelState.IsValid) { TempData["Error"] = "عملیات گروهی معتبر نیست."; return ReturnToList(input.ReturnUrl); }
        var result = await _commands.ApplyBulkAsync(input.Action, input.Ids, cancellationToken);
        if (result.IsSuccess)
        {
            // The activity name is built from the posted action, so an action value X gives
            // page.bulk_X. The affected count goes into the log detail.
            await _activityLogger.LogAsync("page.bulk_" + input.Action, nameof(Page), null, $"Count={result.Value}");
            TempData["Success"] = $"عملیات روی {result.Value} برگه انجام شد.";
        }
        else
            TempData["Error"] = result.Error.Message;

        return ReturnToList(input.ReturnUrl);
    }

    [HttpPost("{id:guid}/trash")]
    [RequirePermission("content.pages.delete")]
    public Task<IActionResult> Trash(Guid id, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => ApplySingleTrashActionAsync(id, "page.trashed", "برگه به زباله‌دان منتقل شد.", _commands.TrashAsync, returnUrl, cancellationToken);

    [HttpPost("{id:guid}/restore")]
    [RequirePermission("content.pages.delete")]
    public Task<IActionResult> Restore(Guid id, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => ApplySingleTrashActionAsync(id, "page.restored", "برگه بازیابی شد.", _commands.RestoreAsync, returnUrl, cancellationToken);

    [HttpPost("{id:guid}/delete-permanently")]
    [RequirePermission("content.pages.delete")]
    public Task<IActionResult> DeletePermanently(Guid id, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => ApplySingleTrashActionAsync(id, "page.permanently_deleted", "برگه برای همیشه حذف شد.", _commands.DeletePermanentlyAsync, returnUrl, cancellationToken);

    [HttpPost("empty-trash")]
    [RequirePermission("content.pages.delete")]
    public async Task<IActionResult> EmptyTrash([FromForm] string? returnUrl, CancellationToken cancellationToken)
    {
        // result.Value is the number of pages removed and is used in both the log detail and the
        // success message.
        var result = await _commands.EmptyTrashAsync(cancellationToken);
        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("page.trash_emptied", nameof(Page), null, $"Count={result.Value}");
            TempData["Success"] = $"زباله‌دان خالی شد؛ {result.Value} برگه حذف شد.";
        }
        else
        {
            TempData["Error"] = result.Error.Message;
        }

        return ReturnToList(returnUrl);
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("content.pages.delete")]
    public Task<IActionResult> Delete(Guid id, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => Trash(id, returnUrl, cancellationToken);

    private async Task<IActionResult> PreparedViewAsync(PageEditorModel input, bool refreshConcurrencyToken, CancellationToken cancellationToken)
    {
        // Whether the password had a validation error is read before its ModelState entry is
        // removed. The error can then be re-added as one fixed message while the posted password
        // is dropped. Removing the entry matters because the view would otherwise render the
        // attempted value kept in ModelState rather than the nulled property.
        var hadPasswordError = ModelState.TryGetValue(nameof(PageEditorModel.Password), out var passwordState)
            && passwordState.Errors.Count > 0;
        input.Password = null;
        ModelState.Remove(nameof(PageEditorModel.Password));
        if (hadPasswordError)
        {
            ModelState.AddModelError(nameof(PageEditorModel.Password), "رمز برگه باید بین ۸ تا ۱۲۸ نویسه باشد.");
        }

        var model = await _pages.PrepareAsync(input, refreshConcurrencyToken, cancellationToken);
        // A null prepared model is answered with 400 rather than 404.
        return model is null ? BadRequest() : View("Edit", model);
    }

    private async Task<IActionResult> ApplySingleTrashActionAsync(
        Guid id,
        string activity,
        string successMessage,
        Func<Guid, CancellationToken, Task<Result<int>>> action,
        string? returnUrl,
        CancellationToken cancellationToken)
    {
        // The action returns the number of pages affected. Only a successful result above zero is
        // logged and reported as success. A successful result of 0, such as an id that matched
        // nothing, shows the fixed not-found message instead.
        var result = await action(id, cancellationToken);
        if (result.IsSuccess && result.Value > 0)
        {
            await _activityLogger.LogAsync(activity, nameof(Page), id.ToString());
            TempData["Success"] = successMessage;
        }
        else
        {
            TempData["Error"] = result.IsFailure ? result.Error.Message : "برگه‌ای برای این عملیات یافت نشد.";
        }

        return ReturnToList(returnUrl);
    }

    private IActionResult ReturnToList(string? returnUrl)
    {
        // A blank or non-local returnUrl falls back to the list. A local one passes through
        // SiteLink.EnsureUnderSite before LocalRedirect, which throws if the final URL is not
        // local.
        return string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? RedirectToAction(nameof(Index))
            : LocalRedirect(SiteLink.EnsureUnderSite(Request, returnUrl));
    }
    private async Task<IActionResult> AjaxSaveResponseAsync(Guid id, string? culture, string message, bool created, CancellationToken cancellationToken)
    {
        // The page is reloaded after saving so the response carries the current row version, slug
        // and status. If that reload yields null, the save still stands but the client gets a 500.
        var model = await _pages.GetForEditAsync(id, culture, cancellationToken);
        if (model is null)
            return this.AjaxFailure("برگه ذخیره شد، اما دریافت وضعیت تازه آن ممکن نشد.", statusCode: StatusCodes.Status500InternalServerError);

        var lang = QueryLang(model.EditCulture);
        // The lang value is URL-escaped. With the default culture the edit URL has no query
        // string, for example /admin/pages/{id}.
        var editUrl = SiteLink.UnderSite(Request, lang is null ? $"/admin/pages/{id}" : $"/admin/pages/{id}?lang={Uri.EscapeDataString(lang)}");
        // editUrl is sent both as editUrl and as redirectUrl. builderUrl is null while the model
        // has no translation id.
        return this.AjaxSuccess(message, new
        {
            id = model.Id,
            translationId = model.TranslationId,
            rowVersion = model.RowVersion,
            slug = model.Slug,
            title = model.Title,
            status = model.Status.ToString(),
            statusText = StatusLabel(model.Status),
            hasPassword = model.HasPassword,
            isPublished = model.IsPublished,
            editUrl,
            redirectUrl = editUrl,
            previewUrl = SiteLink.UnderSite(Request, model.PreviewPath),
            publicUrl = SiteLink.UnderSite(Request, model.PublicPath),
            builderUrl = model.TranslationId == Guid.Empty ? null : SiteLink.UnderSite(Request, $"/admin/pages/{model.Id}/builder?translationId={model.TranslationId}"),
            created
        });
    }
    /// <summary>
    /// Returns null for a blank culture or for the default language, compared case-insensitively,
    /// so default-language links carry no lang parameter. For example, with a default code of "en",
    /// "EN" gives null and "de" gives "de".
    /// </summary>
    private string? QueryLang(string? culture) => string.IsNullOrWhiteSpace(culture) || string.Equals(culture, _culture.DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase) ? null : culture;

    /// <summary>
    /// Maps the save intent to an activity name and a user message. Only save-draft and the
    /// fallback arm vary with created, and change-status puts the requested status label into the
    /// message. A null or unknown intent falls to the last arm, so a null intent on an edit gives
    /// page.updated.
    /// </summary>
    private static (string Activity, string Message) DescribeSave(string? intent, PageStatus requestedStatus, bool created)
        => intent switch
        {
            "publish" => ("page.published", "برگه منتشر شد."),
            "unpublish" => ("page.unpublished", "انتشار برگه لغو شد."),
            "schedule" => ("page.scheduled", "برگه برای انتشار زمان‌بندی شد."),
            "submit-review" => ("page.submitted_for_review", "برگه برای بازبینی ارسال شد."),
            "save-draft" => (created ? "page.created" : "page.draft_saved", "پیش‌نویس برگه ذخیره شد."),
            "change-status" => ("page.status_changed", $"وضعیت برگه به «{StatusLabel(requestedStatus)}» تغییر کرد."),
            _ => (created ? "page.created" : "page.updated", "تغییرات برگه ذخیره شد.")
        };

    /// <summary>
    /// Any status other than the three listed gets the draft label.
    /// </summary>
    private static string StatusLabel(PageStatus status)
        => status switch
        {
            PageStatus.Published => "منتشرشده",
            PageStatus.Scheduled => "زمان‌بندی‌شده",
            PageStatus.PendingReview => "در انتظار بازبینی",
            _ => "پیش‌نویس"
        };
}
