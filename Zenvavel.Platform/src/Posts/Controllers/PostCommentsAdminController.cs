/*
 * Serves the admin moderation screens: a filtered, paged comment list, single and bulk status
 * changes, permanent deletion, and the discussion settings form. Every action requires either the
 * moderation or the settings permission. Each POST that succeeds ends in a redirect that reports
 * its outcome through TempData "Success" or "Error". Moderation redirects carry the chosen
 * language back to the list through QueryLang. Saving settings is followed by an activity log
 * entry and eviction of cached public output.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;
using Zenvavel.Platform.Features.Posts.Settings;

namespace Zenvavel.Platform.Features.Posts.Controllers;

/// <summary>
/// Comment moderation queue and per-type discussion default settings.
/// </summary>
[Area("Admin")]
[Guide("admin.posts.comments")]
public sealed class PostCommentsAdminController : Controller
{
    private readonly PostCommentAdminService _comments;
    private readonly ICultureContext _cultureContext;
    private readonly ISettingsService _settings;
    private readonly IActivityLogger _activityLogger;
    private readonly ICacheTagInvalidator _cacheInvalidator;

    /// <summary>Creates the comment administration controller.</summary>
    public PostCommentsAdminController(
        PostCommentAdminService comments,
        ICultureContext cultureContext,
        ISettingsService settings,
        IActivityLogger activityLogger,
        ICacheTagInvalidator cacheInvalidator)
    {
        _comments = comments;
        _cultureContext = cultureContext;
        _settings = settings;
        _activityLogger = activityLogger;
        _cacheInvalidator = cacheInvalidator;
    }

    /// <summary>Shows all comments with a locale-neutral moderation status filter.</summary>
    [HttpGet("admin/posts/comments")]
    [RequirePermission("content.comments.moderate")]
    public async Task<IActionResult> Index(
        [FromQuery] string? search,
        [FromQuery] string? status,
        [FromQuery] string? lang,
        [FromQuery] string? type,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        var model = await _comments.GetAsync(search, status, page, lang, type, cancellationToken);
        return View(model);
    }

    /// <summary>Applies one moderation transition.</summary>
    [HttpPost("admin/posts/comments/{id:guid}/status")]
    [RequirePermission("content.comments.moderate")]
    public async Task<IActionResult> SetStatus(Guid id, [FromForm] PostCommentStatus status, [FromForm] string? culture, CancellationToken cancellationToken)
    {
        var result = await _comments.SetStatusAsync(id, status, cancellationToken);
        // Success and failure share one write: the key picks the banner type, and the value is
        // either a fixed confirmation or the service's error text.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "وضعیت دیدگاه تغییر کرد." : result.Error.Message;

        // A null lang is left out of the redirect's route values, so the redirect goes to the
        // plain list URL.
        return RedirectToAction(nameof(Index), new { lang = QueryLang(culture) });
    }

    /// <summary>Applies a bulk status/delete action.</summary>
    [HttpPost("admin/posts/comments/bulk")]
    [RequirePermission("content.comments.moderate")]
    public async Task<IActionResult> Bulk(PostCommentBulkInput input, CancellationToken cancellationToken)
    {
        // Action names match exactly and case-sensitively. "trash" is only a status change while
        // "delete" calls permanent deletion, and an unknown action becomes a failure without
        // calling the service.
        var result = input.Action switch
        {
            "approve" => await _comments.SetStatusesAsync(input.Ids, PostCommentStatus.Approved, cancellationToken),
            "pending" => await _comments.SetStatusesAsync(input.Ids, PostCommentStatus.Pending, cancellationToken),
            "spam" => await _comments.SetStatusesAsync(input.Ids, PostCommentStatus.Spam, cancellationToken),
            "trash" => await _comments.SetStatusesAsync(input.Ids, PostCommentStatus.Trash, cancellationToken),
            "delete" => await _comments.DeletePermanentlyAsync(input.Ids, cancellationToken),
            _ => Result.Failure(new Framework.Core.Common.Error("comment.action_invalid", "عملیات انتخاب\u200cشده معتبر نیست.")),
        };

        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess
            ? "عملیات گروهی انجام شد."
            : result.Error.Message;

        return RedirectToAction(nameof(Index), new { lang = QueryLang(input.Culture) });
    }

    /// <summary>Edits sitewide comment/feed configuration and per-type defaults.</summary>
    [HttpGet("admin/posts/comments/settings")]
    [RequirePermission("content.comments.settings")]
    public async Task<IActionResult> Settings(CancellationToken cancellationToken)
    {
        var model = await _settings.GetAsync<PostDiscussionSettings>(cancellationToken);
        return View("Settings", model);
    }

    /// <summary>Persists per-type comment/feed defaults and evicts public caches.</summary>
    [HttpPost("admin/posts/comments/settings")]
    [RequirePermission("content.comments.settings")]
    public async Task<IActionResult> Settings(PostDiscussionSettings input, CancellationToken cancellationToken)
    {
        // Invalid input re-renders the form with its validation messages and saves nothing.
        if (!ModelState.IsValid)
        {
            return View("Settings", input);
        }

        var result = await _settings.SaveAsync(input, cancellationToken);
        if (result.IsFailure)
        {
            // A save failure is shown as a form-level error (empty key) rather than through
            // TempData, because the view is rendered directly instead of redirecting.
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View("Settings", input);
        }

        // Logging and eviction run only after a successful save.
        await _activityLogger.LogAsync("post_discussion.settings_updated", "Settings", PostDiscussionSettings.SettingsKey, null, cancellationToken);
        // Evicting "posts:all" also drops the output-cached feeds, which PostFeedController tags
        // with the same name, so they are rebuilt on their next request.
        await _cacheInvalidator.EvictAsync(["posts:all", "post-discussion"], cancellationToken);
        TempData["Success"] = "تنظیمات دیدگاه و Feed ذخیره شد.";
        // Redirecting to the GET action keeps a browser refresh from resubmitting the form.
        return RedirectToAction(nameof(Settings));
    }

    /// <summary>
    /// Returns the culture only when it is non-blank and differs from the default language code,
    /// ignoring case. With a default of "en", both "EN" and "" give null while "de" gives "de".
    /// </summary>
    private string? QueryLang(string? culture)
    {
        if (!string.IsNullOrWhiteSpace(culture) && !string.Equals(culture, _cultureContext.DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase))
        {
            return culture;
        }

        return null;
    }
}
