/*
 * Admin controller for plugins, built on the shared extension repository base with its kind fixed
 * to Plugin. Enable, disable, bulk disable and delete go through PluginManagementService and end
 * in Outcome, which stores a message in TempData and redirects to Index. Archive upload and
 * repository install only start an operation through the base Extensions service and return its
 * id, which can then be polled through Operation; Plan computes a repository install plan first.
 * Image serves a plugin's own icon from its directory or a placeholder, and Restart asks the host
 * to restart so changes apply.
 */
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.StaticFiles;
using Zenvavel.Framework.Core.Auditing;

using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Web.Extensions;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Plugins.Models;
using Zenvavel.Platform.Features.Plugins.Services;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Plugins.Controllers;

/// <summary>
/// Admin console for plugins: installed packages, archive upload, repository install,
/// enable/disable, delete and host restart. Changes take effect only after a restart.
/// </summary>
[Area("Admin")]
[Route("admin/plugins")]
[RequirePermission("admin.plugins.manage")]
[Guide("admin.plugins.index")]
public sealed class PluginsController : ExtensionRepositoryController
{
    private readonly PluginManagementService _plugins;
    private readonly IApplicationRestarter _restarter;
    /// <summary>
    /// Used only by Image, to find a plugin's directory and declared image.
    /// </summary>
    private readonly IPluginCatalog _catalog;
    private readonly IActivityLogger _activityLogger;

    /// <summary>
    /// Appended to the bulk-disable message.
    /// </summary>
    private const string RestartHint = "برای اعمال، برنامه را دوباره راه\u200Cاندازی کنید.";

    public PluginsController(
        PluginManagementService plugins,
        IExtensionManager extensions,
        IExtensionRepositoryClient repository,
        IApplicationRestarter restarter,
        IPluginCatalog catalog,
        IActivityLogger activityLogger)
        : base(extensions, repository)
    {
        _plugins = plugins;
        _restarter = restarter;
        _catalog = catalog;
        _activityLogger = activityLogger;
    }

    protected override ExtensionKind Kind => ExtensionKind.Plugin;
    /// <summary>
    /// Placeholder returned when the base class finds no icon, sent through its CachedImage helper.
    /// </summary>
    protected override IActionResult MissingIcon() => CachedImage(DefaultImage, "image/svg+xml");

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var items = await _plugins.GetListAsync(cancellationToken);
        return View(new PluginsPageViewModel(
            items,
            Extensions.IsRepositoryAvailable,
            Extensions.GetAccess(ExtensionKind.Plugin)));
    }

    [HttpGet("{id}/image")]
    public IActionResult Image(string id)
    {
        var descriptor = _catalog.Find(id);
        if (descriptor?.Directory is null)
        {
            return File(DefaultImage, "image/svg+xml");
        }

        // Path.GetFileName drops any directory part of the declared image, so a value like
        // ../../x.png becomes x.png; with no declared image, icon.png is tried.
        var name = string.IsNullOrWhiteSpace(descriptor.Image) ? "icon.png" : Path.GetFileName(descriptor.Image);
        var root = Path.GetFullPath(descriptor.Directory);
        var path = Path.GetFullPath(Path.Combine(root, name));
        // The combined path must lie under the plugin root plus a separator: for example, root
        // /p/a gives /p/a/icon.png, which passes, while a sibling /p/ab would not. Missing files
        // and extensions outside ContentTypeFor's list also fall back to the placeholder.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !System.IO.File.Exists(path)
            || ContentTypeFor(Path.GetExtension(path)) is not { } contentType)
        {
            return File(DefaultImage, "image/svg+xml");
        }

        // Lets the browser cache the icon privately for 300 seconds.
        Response.Headers.CacheControl = "private, max-age=300";
        return PhysicalFile(path, contentType);
    }

    /// <summary>
    /// Lower-cases first, so .PNG and .png both map to image/png; any other extension yields null.
    /// </summary>
    private static string? ContentTypeFor(string extension) => extension.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        _ => null,
    };

    [HttpPost("enable")]
    public async Task<IActionResult> Enable(string id, CancellationToken cancellationToken)
        => Outcome(await _plugins.EnableAsync(id, cancellationToken), "افزونه فعال شد. برای اعمال، برنامه را دوباره راه‌اندازی کنید.");

    [HttpPost("disable")]
    public async Task<IActionResult> Disable(string id, CancellationToken cancellationToken)
        => Outcome(await _plugins.DisableAsync(id, cancellationToken), "افزونه غیرفعال شد. برای اعمال، برنامه را دوباره راه‌اندازی کنید.");

    /// <summary>
    /// The message count is the number of submitted ids, or 0 when the array is null.
    /// </summary>
    [HttpPost("bulk-disable")]
    public async Task<IActionResult> BulkDisable([FromForm] string[] ids, CancellationToken cancellationToken)
        => Outcome(await _plugins.DisableManyAsync(ids, cancellationToken), $"{ids?.Length ?? 0} افزونه غیرفعال شد. {RestartHint}");

    [HttpPost("upload")]
    [RequirePermission("admin.plugins.install")]
    [RequestSizeLimit(110_000_000)]
    [RequestFormLimits(MultipartBodyLengthLimit = 110_000_000)]
    public async Task<IActionResult> Upload(IFormFile? file, CancellationToken cancellationToken)
    {
        // A missing or zero-length file is rejected before any operation starts.
        if (file is null || file.Length == 0)
            return this.AjaxFailure("فایلی انتخاب نشد.");

        await using var source = file.OpenReadStream();
        var operation = await Extensions.StartUploadOperationAsync(
            Zenvavel.Framework.Core.Extensions.ExtensionKind.Plugin,
            source,
            file.FileName,
            cancellationToken);
        if (operation.IsFailure)
        {
            return this.AjaxFailure(operation.Error.Message);
        }

        // Logged with a default cancellation token, so a request abort after the operation has
        // started does not cancel this audit entry; the entity id is the operation id.
        await _activityLogger.LogAsync(
            "plugin.install.upload_started",
            "Plugin",
            operation.Value.ToString(),
            cancellationToken: default);
        return this.AjaxSuccess(
            "فایل دریافت شد؛ بازرسی و نصب امن آغاز شد.",
            new { operationId = operation.Value });
    }

    [HttpPost("repository/plan")]
    [RequirePermission("admin.plugins.install")]
    public async Task<IActionResult> Plan([FromForm] string id, [FromForm] string version, CancellationToken cancellationToken)
    {
        var plan = await Extensions.PlanAsync(Zenvavel.Framework.Core.Extensions.ExtensionKind.Plugin, id, version, cancellationToken);
        // Returns the computed plan as the AJAX payload on success; installing is a separate
        // request to Install.
        return plan.IsSuccess
            ? this.AjaxSuccess("برنامهٔ نصب آماده است.", plan.Value)
            : this.AjaxFailure(plan.Error.Message);
    }

    [HttpPost("repository/install")]
    [RequirePermission("admin.plugins.install")]
    public async Task<IActionResult> Install([FromForm] string id, [FromForm] string version, CancellationToken cancellationToken)
    {
        var operation = await Extensions.StartRepositoryOperationAsync(
            Zenvavel.Framework.Core.Extensions.ExtensionKind.Plugin,
            id,
            version,
            cancellationToken);
        if (operation.IsFailure)
        {
            return this.AjaxFailure(operation.Error.Message);
        }

        // Here the entity id is the package id and the target version goes into the details,
        // whereas Upload logs the operation id.
        await _activityLogger.LogAsync(
            "plugin.repository.install_started",
            "Plugin",
            id,
            "Target version: " + version,
            cancellationToken);
        return this.AjaxSuccess(
            "نصب امن از مخزن آغاز شد.",
            new { operationId = operation.Value });
    }

    [HttpGet("operations/{operationId:guid}")]
    [RequirePermission("admin.plugins.install")]
    public IActionResult Operation(Guid operationId)
    {
        var snapshot = Extensions.GetOperation(operationId);
        // Null snapshots and snapshots of other extension kinds both give 404, so this endpoint
        // only reports plugin operations; the stage enum is sent as its name.
        return snapshot is { Kind: Zenvavel.Framework.Core.Extensions.ExtensionKind.Plugin }
            ? Ok(new
            {
                stage = snapshot.Stage.ToString(),
                snapshot.Percent,
                snapshot.Message,
                snapshot.PackageId,
                snapshot.Version,
                snapshot.Error,
                snapshot.RolledBack,
            })
            : NotFound();
    }

    [HttpPost("delete")]
    [RequirePermission("admin.plugins.install")]
    public async Task<IActionResult> Delete(string id, CancellationToken cancellationToken)
        => Outcome(await _plugins.DeleteAsync(id, cancellationToken), "افزونه حذف شد (در صورت بارگذاری‌بودن، پس از راه‌اندازی مجدد کامل می‌شود).");

    /// <summary>Triggers a real host restart so enable/disable/install/uninstall actually take effect.</summary>
    [HttpPost("restart")]
    [RequirePermission("admin.plugins.install")]
    public IActionResult Restart()
    {
        // The reason names the signed-in user; with no identity name, the quotes are empty.
        var result = _restarter.Restart("admin '" + User.Identity?.Name + "'");
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // On success, returns a standalone page that reloads /admin/plugins after 12 seconds
        // instead of redirecting at once.
        return Content(
            """
            <!doctype html><html lang="fa" dir="rtl"><head><meta charset="utf-8">
            <meta http-equiv="refresh" content="12; url=/admin/plugins">
            <title>راه‌اندازی مجدد</title></head>
            <body style="font-family:Tahoma,sans-serif;text-align:center;padding:4rem">
            <h2>در حال راه‌اندازی مجدد برنامه…</h2>
            <p>چند لحظه صبر کنید؛ این صفحه به‌طور خودکار به مدیریت افزونه‌ها بازمی‌گردد.</p>
            </body></html>
            """, "text/html");
    }

    /// <summary>Neutral 48×48 placeholder image for a plugin that ships none, so the row still aligns.</summary>
    private static readonly byte[] DefaultImage = """
        <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 48 48" width="48" height="48">
        <rect width="48" height="48" rx="8" fill="#eef2f7"/>
        <path d="M20 12a4 4 0 1 1 8 0h4a2 2 0 0 1 2 2v4a4 4 0 1 1 0 8v4a2 2 0 0 1-2 2h-4a4 4 0 1 0-8 0h-4a2 2 0 0 1-2-2v-4a4 4 0 1 0 0-8v-4a2 2 0 0 1 2-2z" fill="#9aa8bd"/>
        </svg>
        """u8.ToArray();

    /// <summary>
    /// Post-redirect-get helper: a failure's message goes to TempData Error, otherwise the given
    /// success text goes to TempData Success, and both cases redirect to Index.
    /// </summary>
    private IActionResult Outcome(Result result, string success)
    {
        if (result.IsFailure) TempData["Error"] = result.Error.Message;
        else TempData["Success"] = success;
        return RedirectToAction(nameof(Index));
    }
}
