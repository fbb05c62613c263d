/*
 * Serves the admin pages for the revision retention policy and for bulk deletion of stored content
 * revisions, all behind the settings-management permission. The GET page and any failed POST
 * render a model built from policy values plus the current revision statistics. Each successful
 * write logs an activity entry, puts a success message in TempData and redirects to the GET index.
 * Purge reads the stored policy rather than form input, so a changed policy takes effect on
 * purging only once it has been saved.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Infrastructure.Revisions;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Admin;
using Zenvavel.Platform.Features.Settings.Models;

namespace Zenvavel.Platform.Features.Settings.Controllers;

[Area("Admin")]
[Route("admin/settings/revisions")]
[RequirePermission(AdminPermissions.SettingsManage)]
public sealed class RevisionsController : Controller
{
    private readonly IContentRevisionStore revisions;
    private readonly ISettingsService settings;
    private readonly IActivityLogger activityLogger;

    public RevisionsController(
        IContentRevisionStore revisions,
        ISettingsService settings,
        IActivityLogger activityLogger)
    {
        this.revisions = revisions;
        this.settings = settings;
        this.activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Statistics are read fresh on every render, so the page shows the store's counts at
        // request time.
        var model = await BuildModelAsync(
            await this.settings.GetAsync<RevisionSettings>(cancellationToken),
            cancellationToken);
        return View(model);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(RevisionSettings input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Invalid input is redisplayed with the posted values, not the stored ones, so the user's
        // edits and the validation messages survive the round trip.
        if (!ModelState.IsValid)
        {
            var invalid = await BuildModelAsync(input, cancellationToken);
            return View(invalid);
        }

        var saved = await this.settings.SaveAsync(input);
        if (saved.IsFailure)
        {
            // The empty key makes this a model-level error, so it appears in the validation
            // summary rather than beside a single field.
            ModelState.AddModelError(string.Empty, saved.Error.Message);
            var invalid = await BuildModelAsync(input, cancellationToken);
            return View(invalid);
        }

        // nameof(Settings) yields the literal "Settings", which is logged as the area together
        // with the policy's settings key.
        await this.activityLogger.LogAsync("settings.updated", nameof(Settings), RevisionSettings.SettingsKey);
        TempData["Success"] = "سیاست نگهداری نسخه\u200Cها ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("purge")]
    public async Task<IActionResult> Purge(CancellationToken cancellationToken)
    {
        var policy = await this.settings.GetAsync<RevisionSettings>(cancellationToken);
        var removed = await this.revisions.PurgeAsync(new RevisionPurgeOptions
        {
            KeepLast = policy.KeepLastRevisions,
            MaxAgeDays = policy.MaxAgeDays > 0 ? policy.MaxAgeDays : null,
        }, cancellationToken);

        await this.activityLogger.LogAsync(
            "revisions.purged", "Revisions", comment: $"Removed={removed}");

        // The removal count is shown with Persian digits, and a count of zero gets a separate
        // message instead of "0 removed".
        TempData["Success"] = removed > 0
            ? $"{removed.ToString().ToPersianDigits()} نسخه طبق سیاست حذف شد."
            : "نسخه\u200Cای برای حذف طبق سیاست وجود نداشت.";

        return RedirectToAction(nameof(Index));
    }

    [HttpPost("delete-type")]
    public async Task<IActionResult> DeleteType(string entityType, CancellationToken cancellationToken)
    {
        // DeleteAll passes a null type for the store-wide deletion, so a blank type is rejected
        // with 400 here to keep this action limited to one named type.
        if (string.IsNullOrWhiteSpace(entityType))
        {
            return BadRequest();
        }

        var removed = await this.revisions.DeleteAllAsync(entityType, cancellationToken);
        await this.activityLogger.LogAsync(
            "revisions.deleted_type", "Revisions", entityType, $"Removed={removed}");

        // The type is shown by its display name from RevisionManagementModel instead of the raw
        // key that was posted.
        TempData["Success"] = $"{removed.ToString().ToPersianDigits()} نسخهٔ «{RevisionManagementModel.DisplayName(entityType)}» حذف شد " +
            "(نسخه\u200Cهای زندهٔ درحال\u200Cاستفاده حفظ شدند).";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("delete-all")]
    public async Task<IActionResult> DeleteAll(CancellationToken cancellationToken)
    {
        var removed = await this.revisions.DeleteAllAsync(null, cancellationToken);
        await this.activityLogger.LogAsync(
            "revisions.deleted_all", "Revisions", comment: $"Removed={removed}");

        TempData["Success"] = $"{removed.ToString().ToPersianDigits()} نسخه حذف شد " +
            "(نسخه\u200Cهای زندهٔ درحال\u200Cاستفاده حفظ شدند).";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Shared by the GET page and both failed-POST paths, so every render pairs the given policy
    /// values with live statistics.
    /// </summary>
    private async Task<RevisionManagementModel> BuildModelAsync(
        RevisionSettings settingsModel,
        CancellationToken cancellationToken)
    {
        var stats = await this.revisions.GetStatisticsAsync(cancellationToken);
        return new RevisionManagementModel
        {
            Settings = settingsModel,
            Stats = stats,
        };
    }
}
