/*
 * Admin pages for the terms of the taxonomy named in the route. Listing needs the view permission
 * and every change needs the manage permission. Each action hands the work to TermAdminService and
 * writes an activity log entry only when the service reports success. Outcomes reach the user as
 * TempData messages after a redirect, or, on the edit form, as model errors on the redisplayed
 * view. Edit views also get a list of up to 200 terms of the same taxonomy in
 * ViewData["TaxonomyIndex"].
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Taxonomy.Models;
using Zenvavel.Platform.Features.Taxonomy.Services;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Taxonomy.Controllers;

[Area("Admin")]
[Route("admin/taxonomy/{taxonomy}")]
[Guide("admin.taxonomy.index")]
public sealed class TaxonomyController : Controller
{
    private readonly TermAdminService _terms;
    private readonly ICultureContext _cultureContext;
    private readonly IActivityLogger _activityLogger;

    public TaxonomyController(TermAdminService terms, ICultureContext cultureContext, IActivityLogger activityLogger)
    {
        _terms = terms;
        _cultureContext = cultureContext;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    [RequirePermission("content.taxonomy.view")]
    public async Task<IActionResult> Index(
        string taxonomy,
        [FromQuery] int page = 1,
        [FromQuery] string? search = null,
        [FromQuery] string? sort = null,
        [FromQuery] bool sortDesc = false,
        CancellationToken cancellationToken = default)
    {
        var query = new Framework.Core.Common.PagedQuery
        {
            Page = page,
            Search = search,
            Sort = sort,
            SortDescending = sortDesc
        };

        // The service returns null when the taxonomy is not known, which turns into a 404 instead
        // of an empty page.
        var model = await _terms.GetIndexAsync(taxonomy, query, cancellationToken);
        return model is not null ? View(model) : NotFound();
    }

    [HttpPost("create")]
    [RequirePermission("content.taxonomy.manage")]
    public async Task<IActionResult> Create(string taxonomy, TermEditModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The edit culture is overwritten with the default language code before validation, so a
        // new term is always created in the default language whatever the form posted.
        input.EditCulture = _cultureContext.DefaultLanguage.Code;
        if (!ModelState.IsValid)
        {
            TempData["Error"] = "اطلاعات واردشده معتبر نیست.";
            return RedirectToAction(nameof(Index), new { taxonomy });
        }

        var result = await _terms.CreateAsync(taxonomy, input, cancellationToken);
        if (result.IsSuccess)
        {
            // The log entry names the term by the submitted name, because the result's value is
            // not read here.
            await _activityLogger.LogAsync("term.created", "Term", input.Name);
        }

        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "مورد ایجاد شد." : result.Error.Message;
        return RedirectToAction(nameof(Index), new { taxonomy });
    }

    [HttpGet("{id:guid}")]
    [RequirePermission("content.taxonomy.manage")]
    public async Task<IActionResult> Edit(string taxonomy, Guid id, [FromQuery] string? lang, CancellationToken cancellationToken)
    {
        // Both lookups take the optional lang, and either one coming back null (unknown taxonomy
        // or term) gives a 404. PageSize 200 caps how many terms the view receives.
        var index = await _terms.GetIndexAsync(taxonomy, new Framework.Core.Common.PagedQuery { PageSize = 200 }, cancellationToken, lang);
        var term = await _terms.GetForEditAsync(taxonomy, id, cancellationToken, lang);
        if (index is null || term is null)
        {
            return NotFound();
        }

        ViewData["TaxonomyIndex"] = index;
        return View(term);
    }

    [HttpPost("{id:guid}")]
    [RequirePermission("content.taxonomy.manage")]
    public async Task<IActionResult> Edit(string taxonomy, Guid id, TermEditModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The id in the route must match the posted id, so a form cannot update a term other than
        // the one its URL names; a mismatch gives 400.
        if (id != input.Id)
        {
            return BadRequest();
        }

        if (!ModelState.IsValid)
        {
            // ViewData does not survive the post, so the term list is loaded again in the posted
            // culture before the view is shown with the user's input kept.
            var invalidIndex = await _terms.GetIndexAsync(taxonomy, new Framework.Core.Common.PagedQuery { PageSize = 200 }, cancellationToken, input.EditCulture);
            ViewData["TaxonomyIndex"] = invalidIndex;
            return View(input);
        }

        var result = await _terms.UpdateAsync(taxonomy, input, input.EditCulture, cancellationToken);
        if (result.IsFailure)
        {
            // An empty key makes this a form-level error rather than one tied to a field.
            ModelState.AddModelError(string.Empty, result.Error.Message);
            var invalidIndex = await _terms.GetIndexAsync(taxonomy, new Framework.Core.Common.PagedQuery { PageSize = 200 }, cancellationToken, input.EditCulture);
            ViewData["TaxonomyIndex"] = invalidIndex;
            return View(input);
        }

        await _activityLogger.LogAsync("term.updated", "Term", id.ToString());
        TempData["Success"] = "مورد ذخیره شد.";
        // The redirect passes lang only for a non-default culture, so the default-language edit
        // URL stays without a lang parameter.
        return RedirectToAction(nameof(Edit), new { taxonomy, id, lang = QueryLang(input.EditCulture) });
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("content.taxonomy.manage")]
    public async Task<IActionResult> Delete(string taxonomy, Guid id, CancellationToken cancellationToken)
    {
        var result = await _terms.DeleteAsync(taxonomy, id, cancellationToken);
        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("term.deleted", "Term", id.ToString());
        }

        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "مورد حذف شد." : result.Error.Message;
        return RedirectToAction(nameof(Index), new { taxonomy });
    }

    [HttpPost("bulk")]
    [RequirePermission("content.taxonomy.manage")]
    public async Task<IActionResult> Bulk(string taxonomy, TermBulkActionModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!ModelState.IsValid)
        {
            TempData["Error"] = "عملیات گروهی معتبر نیست.";
            return ReturnToIndex(taxonomy, input.ReturnUrl);
        }

        // result.Value holds a count. Both the log entry and the success message report that count
        // as deleted items, and the log puts the taxonomy and count in its detail text, e.g.
        // "Taxonomy=tag;Count=3".
        var result = await _terms.ApplyBulkAsync(taxonomy, input.Action, input.Ids, cancellationToken);
        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("term.bulk_deleted", "Term", null, $"Taxonomy={taxonomy};Count={result.Value}");
            TempData["Success"] = $"{result.Value} مورد حذف شد.";
        }
        else
        {
            TempData["Error"] = result.Error.Message;
        }

        return ReturnToIndex(taxonomy, input.ReturnUrl);
    }

    /// <summary>
    /// Sends the user back to returnUrl only when it is non-blank and Url.IsLocalUrl accepts it,
    /// after passing it through SiteLink.EnsureUnderSite. A blank value or an absolute URL to
    /// another host falls back to the Index action.
    /// </summary>
    private IActionResult ReturnToIndex(string taxonomy, string? returnUrl)
        => string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? RedirectToAction(nameof(Index), new { taxonomy })
            : LocalRedirect(SiteLink.EnsureUnderSite(Request, returnUrl));

    /// <summary>
    /// Gives null for a blank culture or one equal to the default language code, compared without
    /// case. With a default of "en", both "EN" and "" give null, while "de" gives "de".
    /// </summary>
    private string? QueryLang(string culture)
        => string.IsNullOrWhiteSpace(culture) || string.Equals(culture, _cultureContext.DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase)
            ? null
            : culture;
}
