/*
 * Serves the admin pages and form posts for managing recurring backup schedules. It lists
 * schedules with readable segment titles, renders one shared create/edit form, and saves, enables
 * or disables, runs immediately, or deletes a schedule. Stored schedules are read and written
 * through the schedule service, segment and table choices come from the query service, and
 * immediate runs are handed to the backup engine. Save and Run answer with Ajax success or failure
 * results, while Toggle and Delete put a message in TempData and redirect to Index. The whole
 * controller needs the view permission, Delete also needs the delete permission, and every other
 * action except Index also needs the create permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Backups.Models;
using Zenvavel.Platform.Features.Backups.Services;

namespace Zenvavel.Platform.Features.Backups.Controllers;

/// <summary>
/// زمان‌بندی پشتیبان‌گیری: فهرست، فرم ساخت/ویرایش، فعال/غیرفعال‌سازی، اجرای فوری و حذف.
/// </summary>
[Area("Admin")]
[Route("admin/backups/schedules")]
[RequirePermission("admin.backups.view")]
public sealed class BackupSchedulesController : Controller
{
    private readonly BackupScheduleService schedules;
    private readonly BackupQueryService query;
    private readonly BackupEngine engine;
    /// <summary>
    /// Read only in Index, where IsRunning becomes the list's IsBusy flag.
    /// </summary>
    private readonly BackupRunState state;
    private readonly IActivityLogger activityLogger;

    public BackupSchedulesController(BackupScheduleService schedules, BackupQueryService query, BackupEngine engine, BackupRunState state, IActivityLogger activityLogger)
    {
        this.schedules = schedules;
        this.query = query;
        this.engine = engine;
        this.state = state;
        this.activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var schedules = await this.schedules.ListAsync(cancellationToken).ConfigureAwait(false);
        var segments = await this.query.GetSegmentOptionsAsync(cancellationToken).ConfigureAwait(false);
        // Keys are compared case-insensitively, so segment IDs stored on a schedule match option
        // IDs in any letter case. ToDictionary throws if two options have IDs differing only by
        // case. A stored ID with no matching option is shown as the raw ID through
        // GetValueOrDefault rather than failing.
        var titles = segments.ToDictionary(option => option.Id, option => option.Title, StringComparer.OrdinalIgnoreCase);
        // IsEncrypted is true when ProtectedPassphrase holds any non-whitespace text. The
        // passphrase itself is not copied into the list items.
        var vm = new BackupScheduleListViewModel
        {
            IsBusy = state.IsRunning,
            Schedules = [.. schedules.Select(schedule => new BackupScheduleListItem
            {
                Id = schedule.Id,
                Name = schedule.Name,
                IsEnabled = schedule.IsEnabled,
                Recurrence = schedule.Recurrence.Describe(),
                Segments = [.. schedule.SegmentIds.Select(id => titles.GetValueOrDefault(id, id))],
                IsEncrypted = !string.IsNullOrWhiteSpace(schedule.ProtectedPassphrase),
                RetentionCount = schedule.RetentionCount,
                NextRunUtc = schedule.NextRunUtc,
                LastRunUtc = schedule.LastRunUtc,
                LastStatus = schedule.LastStatus,
                LastError = schedule.LastError,
                ConsecutiveFailures = schedule.ConsecutiveFailures,
                RunCount = schedule.RunCount,
            })],
        };
        return View(vm);
    }

    [HttpGet("create")]
    [RequirePermission("admin.backups.create")]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        // Create reuses the Edit view with an empty form, and nothing is stored yet, so no
        // passphrase flag is set.
        var vm = await BuildAsync(new BackupScheduleForm(), hasStoredPassphrase: false, cancellationToken).ConfigureAwait(false);
        return View("Edit", vm);
    }

    [HttpGet("{id:guid}")]
    [RequirePermission("admin.backups.create")]
    public async Task<IActionResult> Edit(Guid id, CancellationToken cancellationToken)
    {
        var schedule = await schedules.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (schedule is null)
        {
            return NotFound();
        }

        // The view gets only a flag saying whether a passphrase is already stored, derived the
        // same way as IsEncrypted in Index, not the passphrase itself.
        var vm = await BuildAsync(BackupScheduleForm.From(schedule), string.IsNullOrWhiteSpace(schedule.ProtectedPassphrase) == false, cancellationToken).ConfigureAwait(false);
        return View(vm);
    }

    [HttpPost("save")]
    [RequirePermission("admin.backups.create")]
    public async Task<IActionResult> Save([FromForm] BackupScheduleForm form, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(form);
        // Binding or validation errors return before the service is called, so nothing is saved.
        if (!ModelState.IsValid)
        {
            return this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.");
        }
        var result = await schedules.SaveAsync(form, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            return this.AjaxFailure(result.Error.Message);
        }
        // A form without an Id is a new schedule and is logged as created, otherwise as updated.
        // The logged ID is result.Value from the service, so a new schedule is logged under the ID
        // it was given on save. Logging happens only after a successful save.
        await activityLogger.LogAsync(form.Id is null ? "system.backup.schedule_created" : "system.backup.schedule_updated", "BackupSchedule", result.Value.ToString(), form.Name, cancellationToken).ConfigureAwait(false);
        return this.AjaxSuccess("زمان‌بندی ذخیره شد.", new { redirectUrl = "/admin/backups/schedules" });
    }

    [HttpPost("{id:guid}/toggle")]
    [RequirePermission("admin.backups.create")]
    public async Task<IActionResult> Toggle(Guid id, [FromForm] bool enabled, CancellationToken cancellationToken)
    {
        var result = await schedules.SetEnabledAsync(id, enabled, cancellationToken).ConfigureAwait(false);
        // One condition picks both the TempData key and the text: on success a message matching
        // the requested state, on failure the service's error message.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess
            ? (enabled ? "زمان‌بندی فعال شد." : "زمان‌بندی غیرفعال شد.")
            : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>اجرای فوری یک زمان‌بندی.</summary>
    [HttpPost("{id:guid}/run")]
    [RequirePermission("admin.backups.create")]
    public async Task<IActionResult> Run(Guid id, CancellationToken cancellationToken)
    {
        var schedule = await schedules.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (schedule is null)
        {
            return this.AjaxFailure("زمان‌بندی پیدا نشد.");
        }
        // The stored schedule is turned into a run request by the schedule service. The user name
        // can be null when the request has no identity. On success the engine's returned value is
        // sent back as operationId.
        var result = await engine.StartAsync(schedules.ToRequest(schedule), User.Identity?.Name, cancellationToken, false).ConfigureAwait(false);
        return result.IsSuccess
            ? this.AjaxSuccess("اجرای «" + schedule.Name + "» آغاز شد.", new { operationId = result.Value })
            : this.AjaxFailure(result.Error.Message);
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission("admin.backups.delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        // The deletion is logged only when it succeeds, and with a null name because the schedule
        // is not loaded first.
        var deleted = await schedules.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        if (deleted.IsSuccess)
        {
            await activityLogger.LogAsync("system.backup.schedule_deleted", "BackupSchedule", id.ToString(), null, cancellationToken).ConfigureAwait(false);
        }
        TempData[deleted.IsSuccess ? "Success" : "Error"] = deleted.IsSuccess
            ? "زمان‌بندی حذف شد. بسته‌های ساخته‌شده دست‌نخورده می‌مانند."
            : deleted.Error.Message;
        return RedirectToAction(nameof(Index));
    }

    private async Task<BackupScheduleEditViewModel> BuildAsync(BackupScheduleForm form, bool hasStoredPassphrase, CancellationToken cancellationToken)
    {
        // Segment options and tables are fetched one after the other. Create and Edit both build
        // their form model through this method.
        return new BackupScheduleEditViewModel
        {
            Form = form,
            Segments = await query.GetSegmentOptionsAsync(cancellationToken).ConfigureAwait(false),
            Tables = await query.GetTablesAsync(cancellationToken).ConfigureAwait(false),
            HasStoredPassphrase = hasStoredPassphrase,
        };
    }
}
