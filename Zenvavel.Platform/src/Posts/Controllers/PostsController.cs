/*
 * Admin MVC controller for listing, creating, editing, quick-editing, bulk-handling and trashing
 * posts and pages. Reads go through PostAdminQueryService and PostEditorService, and lifecycle and
 * bulk changes go through PostAdminCommandService. Each save or lifecycle action writes an
 * activity log entry only after its command succeeds. Editor posts answer AJAX callers with JSON
 * through the Ajax* helpers. Other callers get a redirect carrying a TempData message, or the Edit
 * view re-rendered through PreparedViewAsync.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;
using Zenvavel.Framework.Web.Guides;

namespace Zenvavel.Platform.Features.Posts.Controllers;

/// <summary>
/// Backend endpoints for Posts and Pages.
/// </summary>
[Area("Admin")]
[Route("admin/posts")]
[Guide("admin.posts.index")]
public sealed class PostsController : Controller
{
    private readonly PostEditorService _posts;
    private readonly PostAdminQueryService _queries;
    private readonly PostAdminCommandService _commands;
    private readonly ICultureContext _cultureContext;
    private readonly IPermissionChecker _permissions;
    private readonly IActivityLogger _activityLogger;
    /// <summary>
    /// Applied through RequestSizeLimit to the two editor POST actions only. The quick-edit, bulk
    /// and trash endpoints use the server default limit.
    /// </summary>
    private const int MaxRequestBytes = 8512000;

    public PostsController(PostEditorService posts, PostAdminQueryService queries,
        PostAdminCommandService commands, ICultureContext cultureContext,
        IPermissionChecker permissionChecker, IActivityLogger activityLogger)
    {
        _posts = posts;
        _queries = queries;
        _commands = commands;
        _cultureContext = cultureContext;
        _permissions = permissionChecker;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    [RequirePermission("content.posts.view")]
    public async Task<IActionResult> Index([FromQuery] int page = 1, [FromQuery] string? search = null,
        [FromQuery] string? sort = null, [FromQuery] bool sortDesc = true, [FromQuery] string? postType = null,
        [FromQuery] string? status = null, [FromQuery] Guid? authorId = null,
        [FromQuery] Guid? categoryId = null, [FromQuery] Guid? tagId = null,
        CancellationToken cancellationToken = default)
    {
        // The paging and sorting values go into PagedQuery, and the filters are passed separately.
        // sortDesc defaults to true, so an index opened without parameters sorts descending.
        var model = await _queries.GetIndexAsync(new PagedQuery
        {
            Page = page,
            Search = search,
            Sort = sort,
            SortDescending = sortDesc
        }, postType, status, authorId, categoryId, tagId, cancellationToken);
        return View(model);
    }

    /// <summary>Returns the author list used by the index filter.</summary>
    [HttpGet("authors")]
    [RequirePermission("content.posts.view")]
    public async Task<IActionResult> Authors([FromQuery] string? search, CancellationToken cancellationToken)
    {
        var model = await _queries.GetAuthorsAsync(search, cancellationToken);
        return View(model);
    }

    [Guide("admin.posts.edit")]
    [HttpGet("create")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> Create([FromQuery] string? postType, CancellationToken cancellationToken)
    {
        var model = await _posts.CreateModelAsync(postType, cancellationToken);
        // A null model from CreateModelAsync becomes a 404. Create shares the Edit view, so both
        // pages render the same editor.
        return model is null ? NotFound() : View("Edit", model);
    }

    [HttpPost("create")]
    [RequirePermission("content.posts.manage")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Create(PostEditorModel input, [FromForm] string? intent,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A create request can carry stale hidden update identifiers. They must
        // never steer the command to update a content item the user did not open.
        input.Id = Guid.Empty;
        input.TranslationId = Guid.Empty;
        input.RowVersion = null;
        // For AJAX callers, invalid input returns a JSON validation failure. Other callers get the
        // form rebuilt without refreshing the concurrency token, because a new item has none.
        if (!ModelState.IsValid)
        {
            if (Request.IsAjaxRequest())
            {
                return this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.");
            }
            return await PreparedViewAsync(input, refreshConcurrencyToken: false, cancellationToken);
        }

        var result = await _posts.CreateAsync(input, intent, cancellationToken);
        if (result.IsFailure)
        {
            // The empty key makes the service error a form-level error rather than one tied to a
            // field.
            ModelState.AddModelError(string.Empty, result.Error!.Message);
            if (Request.IsAjaxRequest())
            {
                return this.AjaxFailure(result.Error.Message, 422);
            }
            return await PreparedViewAsync(input, refreshConcurrencyToken: false, cancellationToken);
        }

        var (activity, message) = DescribeSave(intent, input.RequestedStatus, created: true);
        // CancellationToken.None keeps a client disconnect from cancelling the audit write after
        // the post has already been created.
        await _activityLogger.LogAsync(activity, "Post", result.Value.ToString(), cancellationToken: CancellationToken.None);

        if (Request.IsAjaxRequest())
        {
            return await AjaxSaveResponseAsync(result.Value, input.EditCulture, message, created: true, cancellationToken);
        }

        TempData["Success"] = message;
        // This is a post-redirect-get to the editor. TempData carries the message across the
        // redirect, and lang is added only for a non-default culture.
        return RedirectToAction(nameof(Edit), new { id = result.Value, lang = QueryLang(input.EditCulture) });
    }

    [Guide("admin.posts.edit")]
    [HttpGet("{id:guid}")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> Edit(Guid id, [FromQuery] string? lang, CancellationToken cancellationToken)
    {
        var model = await _posts.GetForEditAsync(id, lang, cancellationToken);
        return model is null ? NotFound() : View(model);
    }

    [HttpPost("{id:guid}")]
    [RequirePermission("content.posts.manage")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Edit(Guid id, PostEditorModel input, [FromForm] string? intent,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The route id and the posted id must match so a save cannot be redirected to
        // another content item.
        if (id != input.Id)
        {
            return BadRequest();
        }

        // The id check runs before validation, so a mismatched id gets 400 even when the form is
        // also invalid.
        if (!ModelState.IsValid)
        {
            if (Request.IsAjaxRequest())
            {
                return this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.");
            }
            return await PreparedViewAsync(input, refreshConcurrencyToken: false, cancellationToken);
        }

        var result = await _posts.UpdateAsync(input, intent, cancellationToken);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error!.Message);
            if (Request.IsAjaxRequest())
            {
                // On a concurrency conflict, return the freshly loaded row version;
                // never the invalid client-supplied token.
                object? freshState = null;
                var statusCode = 422;
                // A concurrency conflict maps to 409 and carries a row version reloaded through
                // PrepareAsync. Every other service failure returns 422 with no extra state.
                if (result.Error.Code == "post.concurrency_conflict")
                {
                    statusCode = 409;
                    var fresh = await _posts.PrepareAsync(input, refreshConcurrencyToken: true, cancellationToken);
                    // If the reload yields nothing, the 409 response goes out with null state.
                    freshState = fresh is null ? null : new { rowVersion = fresh.RowVersion };
                }
                return this.AjaxFailure(result.Error.Message, statusCode, freshState);
            }
            // Without AJAX, only a conflict refreshes the token when the form is rebuilt. The form
            // then carries the current row version instead of the stale one.
            return await PreparedViewAsync(input,
                refreshConcurrencyToken: result.Error.Code == "post.concurrency_conflict", cancellationToken);
        }

        var (activity, message) = DescribeSave(intent, input.RequestedStatus, created: false);
        // The route id is logged here because the update keeps the same id.
        await _activityLogger.LogAsync(activity, "Post", id.ToString(), cancellationToken: CancellationToken.None);

        if (Request.IsAjaxRequest())
        {
            return await AjaxSaveResponseAsync(id, input.EditCulture, message, created: false, cancellationToken);
        }

        TempData["Success"] = message;
        return RedirectToAction(nameof(Edit), new { id, lang = QueryLang(input.EditCulture) });
    }

    /// <summary>Applies a lifecycle action from the Posts index without opening the full editor.</summary>
    [HttpPost("{id:guid}/quick-edit")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> QuickEdit(Guid id, PostQuickEditModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // As in Edit, a body id that differs from the route id is refused before anything else
        // runs.
        if (id != input.Id) { return BadRequest(); }

        if (!ModelState.IsValid)
        {
            TempData["Error"] = "اطلاعات ویرایش سریع معتبر نیست.";
            // Quick edit has no view of its own, so both validation and command failures go back
            // to the list with a TempData error.
            return ReturnToList(input.ReturnUrl);
        }

        var result = await _commands.QuickEditAsync(input, cancellationToken);
        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("post.quick_updated", "Post", id.ToString(), cancellationToken: CancellationToken.None);
            TempData["Success"] = "مطلب با موفقیت ویرایش شد.";
        }
        else
        {
            TempData["Error"] = result.Error!.Message;
        }
        return ReturnToList(input.ReturnUrl);
    }

    /// <summary>Applies a bulk selection on the Posts index. Requires
    /// <c>content.posts.delete</c>.</summary>
    [HttpPost("bulk")]
    [RequirePermission("content.posts.view")]
    public async Task<IActionResult> Bulk(PostBulkActionModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The route attribute asks only for view permission, so the delete permission is checked
        // here. It is checked before model validation, so a caller without it gets Forbid even for
        // malformed input.
        if (!await _permissions.IsGrantedAsync("content.posts.delete", cancellationToken))
        {
            return Forbid();
        }
        if (!ModelState.IsValid)
        {
            TempData["Error"] = "عملیات گروهی معتبر نیست.";
            return ReturnToList(input.ReturnUrl);
        }

        var result = await _commands.ApplyBulkAsync(input.Action, input.Ids, cancellationToken);
        if (result.IsSuccess)
        {
            // The activity name is built from the posted action string, and result.Value is the
            // affected count. No entity id is logged, because the action can cover many posts.
            await _activityLogger.LogAsync("post.bulk_" + input.Action, "Post", cancellationToken: CancellationToken.None,
                comment: $"Count={result.Value}");
            TempData["Success"] = $"عملیات روی {result.Value} مطلب انجام شد.";
        }
        else
        {
            TempData["Error"] = result.Error!.Message;
        }
        return ReturnToList(input.ReturnUrl);
    }

    [HttpPost("{id:guid}/trash")]
    [RequirePermission("content.posts.delete")]
    public Task<IActionResult> Trash(Guid id, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => ApplySingleTrashActionAsync(id, "post.trashed", "مطلب به زباله‌دان منتقل شد.", _commands.TrashAsync, returnUrl, cancellationToken);

    [HttpPost("{id:guid}/restore")]
    [RequirePermission("content.posts.delete")]
    public Task<IActionResult> Restore(Guid id, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => ApplySingleTrashActionAsync(id, "post.restored", "مطلب بازیابی شد.", _commands.RestoreAsync, returnUrl, cancellationToken);

    [HttpPost("{id:guid}/delete-permanently")]
    [RequirePermission("content.posts.delete")]
    public Task<IActionResult> DeletePermanently(Guid id, [FromForm] string? returnUrl, CancellationToken cancellationToken)
        => ApplySingleTrashActionAsync(id, "post.permanently_deleted", "مطلب برای همیشه حذف شد.", _commands.DeletePermanentlyAsync, returnUrl, cancellationToken);

    [HttpPost("empty-trash")]
    [RequirePermission("content.posts.delete")]
    public async Task<IActionResult> EmptyTrash([FromForm] string? postType, [FromForm] string? returnUrl,
        CancellationToken cancellationToken)
    {
        // A null postType is passed through as is, and the log comment records it as "all".
        var result = await _commands.EmptyTrashAsync(postType, cancellationToken);
        if (result.IsSuccess)
        {
            await _activityLogger.LogAsync("post.trash_emptied", "Post", cancellationToken: CancellationToken.None,
                comment: $"Count={result.Value};PostType={postType ?? "all"}");
            TempData["Success"] = $"زباله‌دان خالی شد؛ {result.Value} مطلب حذف شد.";
        }
        else
        {
            TempData["Error"] = result.Error!.Message;
        }
        return ReturnToList(returnUrl);
    }

    /// <summary>
    /// Rebuilds the Edit view after a failed save. The password field's error state is read first,
    /// because ModelState.Remove then discards it along with the attempted value. After that, only
    /// a fixed message is added back. Clearing input.Password as well keeps the posted value out of
    /// the re-rendered form.
    /// </summary>
    private async Task<IActionResult> PreparedViewAsync(PostEditorModel input, bool refreshConcurrencyToken,
        CancellationToken cancellationToken)
    {
        // The plaintext password is never echoed back to the form; only its validation
        // error is kept.
        var passwordInvalid = ModelState.TryGetValue(nameof(PostEditorModel.Password), out var passwordState)
            && passwordState.Errors.Count > 0;
        input.Password = null;
        ModelState.Remove(nameof(PostEditorModel.Password));
        if (passwordInvalid)
        {
            ModelState.AddModelError(nameof(PostEditorModel.Password), "رمز مطلب باید بین ۸ تا ۱۲۸ نویسه باشد.");
        }

        var prepared = await _posts.PrepareAsync(input, refreshConcurrencyToken, cancellationToken);
        // A null prepared model becomes 400 rather than 404, because this path only runs for
        // posted input.
        return prepared is null ? BadRequest() : View("Edit", prepared);
    }

    private async Task<IActionResult> ApplySingleTrashActionAsync(Guid id, string activity, string successMessage,
        Func<Guid, CancellationToken, Task<Result<int>>> action, string? returnUrl, CancellationToken cancellationToken)
    {
        var result = await action(id, cancellationToken);
        // A successful command that affected zero rows is treated like a failure and shows the
        // not-found message. For example, restoring a post that is not in the trash gives Value 0,
        // so nothing is logged.
        if (result.IsSuccess && result.Value > 0)
        {
            await _activityLogger.LogAsync(activity, "Post", id.ToString(), cancellationToken: CancellationToken.None);
            TempData["Success"] = successMessage;
        }
        else
        {
            TempData["Error"] = result.IsFailure ? result.Error!.Message : "مطلبی برای این عملیات یافت نشد.";
        }
        return ReturnToList(returnUrl);
    }

    private IActionResult ReturnToList(string? returnUrl)
        => string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? RedirectToAction(nameof(Index))
            : LocalRedirect(SiteLink.EnsureUnderSite(Request, returnUrl));

    private async Task<IActionResult> AjaxSaveResponseAsync(Guid id, string? culture, string message,
        bool created, CancellationToken cancellationToken)
    {
        // The saved post is reloaded so the client gets the stored row version, slug and status
        // for its next save. If the reload fails, the response is 500 even though the save itself
        // already succeeded.
        var saved = await _posts.GetForEditAsync(id, culture, cancellationToken);
        if (saved is null)
        {
            return this.AjaxFailure("مطلب ذخیره شد، اما دریافت وضعیت تازه آن ممکن نشد.", 500);
        }

        // editUrl gets ?lang= only when QueryLang keeps the culture, so a default-culture post
        // links to /admin/posts/{id} with no query string. showUrl reuses the same value.
        var editLang = QueryLang(saved.EditCulture);
        var editUrl = SiteLink.UnderSite(Request, $"/admin/posts/{id}"
            + (editLang is null ? string.Empty : $"?lang={Uri.EscapeDataString(editLang)}"));

        return this.AjaxSuccess(message, new
        {
            id = saved.Id,
            translationId = saved.TranslationId,
            rowVersion = saved.RowVersion,
            slug = saved.Slug,
            title = saved.Title,
            status = saved.Status.ToString(),
            statusLabel = StatusLabel(saved.Status),
            hasPassword = saved.HasPassword,
            editUrl,
            showUrl = editUrl,
            previewUrl = SiteLink.UnderSite(Request, $"/preview/post/{saved.Id}?lang={Uri.EscapeDataString(saved.EditCulture)}"),
            publicUrl = SiteLink.UnderSite(Request, saved.PublicPath),
            created
        });
    }

    /// <summary>
    /// Returns null for a blank culture or one that equals the default language code ignoring case.
    /// For example, with a default of "en", both "en" and "EN" give null, while "de" is returned
    /// unchanged.
    /// </summary>
    private string? QueryLang(string? culture)
        => string.IsNullOrWhiteSpace(culture) || string.Equals(culture, _cultureContext.DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase)
            ? null
            : culture;

    /// <summary>
    /// Maps the submit intent to an activity name and a message. save-draft on create logs
    /// post.created, the same as an unknown or null intent on create. change-status builds its
    /// message from requestedStatus rather than from the stored result.
    /// </summary>
    private static (string Activity, string Message) DescribeSave(string? intent, PostStatus requestedStatus, bool created)
        => intent switch
        {
            "publish" => ("post.published", "مطلب منتشر شد."),
            "schedule" => ("post.scheduled", "مطلب برای انتشار زمان‌بندی شد."),
            "submit-review" => ("post.submitted_for_review", "مطلب برای بازبینی ارسال شد."),
            "save-draft" when created => ("post.created", "پیش‌نویس مطلب ذخیره شد."),
            "save-draft" => ("post.draft_saved", "پیش‌نویس مطلب ذخیره شد."),
            "change-status" => ("post.status_changed", "وضعیت مطلب به «" + StatusLabel(requestedStatus) + "» تغییر کرد."),
            _ when created => ("post.created", "تغییرات مطلب ذخیره شد."),
            _ => ("post.updated", "تغییرات مطلب ذخیره شد.")
        };

    /// <summary>
    /// Any status not listed here, whatever enum value it has, falls to the last label.
    /// </summary>
    private static string StatusLabel(PostStatus status) => status switch
    {
        PostStatus.Published => "منتشرشده",
        PostStatus.Scheduled => "زمان‌بندی‌شده",
        PostStatus.PendingReview => "در انتظار بازبینی",
        _ => "پیش‌نویس"
    };
}
