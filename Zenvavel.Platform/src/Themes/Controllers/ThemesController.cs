/*
 * Serves the admin themes page. It lists installed themes with their state, licence verdict and
 * screenshot, and it lets operators plan and start installs from the repository or from a ZIP
 * upload, poll those installs, activate a theme, and delete a theme that is not loaded. Listing,
 * activation and deletion read from the theme registry, while install work goes to the inherited
 * Extensions manager, which returns an operation Guid that the client polls. Activation checks, in
 * fixed order, that the theme exists, is in a usable state, has its plugin dependencies loaded,
 * has an installed parent, and holds a licence grant. Only then does it save the theme as active
 * and request a site restart. Every action carries the class-level admin.themes.manage
 * requirement; plan, install, upload, polling and delete also carry admin.themes.install.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Runtime;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Extensions;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Theming;
using Zenvavel.Platform.Features.Themes.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;

namespace Zenvavel.Platform.Features.Themes.Controllers;

[Area("Admin")]
[Route("admin/themes")]
[RequirePermission("admin.themes.manage")]
[Guide("admin.themes.index")]
public sealed class ThemesController : ExtensionRepositoryController
{
    private readonly IThemeRegistry registry;
    private readonly Zenvavel.Framework.Core.Settings.ISettingsService settings;
    private readonly IActivityLogger activityLogger;
    private readonly IPluginCatalog plugins;
    private readonly ISiteRestartService restart;
    private readonly IExtensionLicenseGate licenseGate;

    public ThemesController(IThemeRegistry registry, Zenvavel.Framework.Core.Settings.ISettingsService settings, IActivityLogger activityLogger, IPluginCatalog plugins, ISiteRestartService restart, IExtensionLicenseGate licenseGate, Zenvavel.Framework.Core.Extensions.IExtensionManager extensions, Zenvavel.Framework.Core.Extensions.IExtensionRepositoryClient repository) : base(extensions, repository)
    {
        this.registry = registry;
        this.settings = settings;
        this.activityLogger = activityLogger;
        this.plugins = plugins;
        this.restart = restart;
        this.licenseGate = licenseGate;
    }

    /// <summary>
    /// Tells the base controller which extension kind this controller serves; Index passes it to
    /// GetAccess.
    /// </summary>
    protected override ExtensionKind Kind => ExtensionKind.Theme;

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        // ActivePublicTheme is the saved selection. After Activate it can differ from the
        // registry's loaded chain until the site has restarted.
        var current = await settings.GetAsync<ThemeSettings>();
        var active = current.ActivePublicTheme;
        // Holds the Ids of the registry's active chain, compared case-insensitively. Each row's
        // in-chain flag is a membership test against this set.
        var chain = registry.ActiveChain
            .Select(theme => theme.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The saved active theme sorts first, because true ranks above false under
        // OrderByDescending; the rest follow by display name in the current culture. Example: with
        // active theme "b" and themes "a", "b" and "c", the order is b, a, c.
        var items = registry.All
            .OrderByDescending(theme => string.Equals(theme.Id, active, StringComparison.OrdinalIgnoreCase))
            .ThenBy(theme => theme.DisplayName, StringComparer.CurrentCulture)
            .Select(theme =>
            {
                // The licence verdict travels with each row; it does not hide
                // the theme from the list.
                var verdict = licenseGate.Evaluate(ExtensionKind.Theme, theme.Id, theme.LicenseTier, theme.Distribution);
                return new ThemeListItem(
                    theme.Id,
                    theme.DisplayName,
                    theme.Version,
                    theme.Author,
                    theme.Description,
                    theme.Parent,
                    theme.Dependencies,
                    DescribeState(theme),
                    theme.Error,
                    string.Equals(theme.Id, active, StringComparison.OrdinalIgnoreCase),
                    chain.Contains(theme.Id),
                    ImagePath(theme) is not null,
                    theme.SettingsUrl,
                    theme.SetupUrl,
                    theme.LicenseTier,
                    verdict.IsGranted,
                    verdict.Reason,
                    theme.Distribution);
            })
            .ToList();

        return View(new ThemesPageViewModel(items, Extensions.IsRepositoryAvailable, Extensions.GetAccess(Kind), restart.CanRestart));
    }

    /// <summary>
    /// Serves a theme's screenshot from the theme's own directory.
    /// </summary>
    [HttpGet("{id}/screenshot")]
    public IActionResult Screenshot(string id)
    {
        // An unknown id gives a null theme. That case, and an image that is missing or outside the
        // theme folder, all end in 404.
        var theme = registry.Find(id);
        var image = theme is null ? null : ImagePath(theme);
        if (image is null) return NotFound();

        // The content type is looked up from the file extension. An extension the provider does
        // not map gives 404 instead of serving the file under a generic type.
        if (!new FileExtensionContentTypeProvider().TryGetContentType(image, out var contentType)) return NotFound();

        return PhysicalFile(image, contentType);
    }

    /// <summary>
    /// Resolves the install plan for a repository theme — the confirmation
    /// step before anything is installed.
    /// </summary>
    [HttpPost("repository/plan")]
    [RequirePermission("admin.themes.install")]
    public async Task<IActionResult> Plan([FromForm] string id, [FromForm] string? version, CancellationToken cancellationToken)
    {
        // Only resolves what would be installed and returns that plan to the client; nothing is
        // installed until Install is posted.
        var result = await Extensions.PlanAsync(ExtensionKind.Theme, id, version, cancellationToken);

        return result.IsSuccess
            ? this.AjaxSuccess("برنامهٔ نصب آماده است.", result.Value)
            : this.AjaxFailure(result.Error.Message);
    }

    /// <summary>
    /// Starts the install of a repository theme as a background operation;
    /// the client polls the operation.
    /// </summary>
    [HttpPost("repository/install")]
    [RequirePermission("admin.themes.install")]
    public async Task<IActionResult> Install([FromForm] string id, [FromForm] string? version, CancellationToken cancellationToken)
    {
        var operation = await Extensions.StartRepositoryOperationAsync(ExtensionKind.Theme, id, version, cancellationToken);

        if (operation.IsFailure)
        {
            return this.AjaxFailure(operation.Error.Message);
        }

        // The audit entry is written only once the operation has started. A null version leaves
        // nothing after "Target version: ".
        await activityLogger.LogAsync(
            "theme.repository.install_started",
            "Theme",
            id,
            "Target version: " + version,
            cancellationToken);

        return this.AjaxSuccess("نصب امن قالب از مخزن آغاز شد.", new { operationId = operation.Value });
    }

    /// <summary>
    /// Starts the install of an uploaded ZIP theme as a background operation;
    /// the client polls the operation.
    /// </summary>
    [HttpPost("upload")]
    [RequirePermission("admin.themes.install")]
    [RequestSizeLimit(110_000_000)]
    [RequestFormLimits(MultipartBodyLengthLimit = 110_000_000)]
    public async Task<IActionResult> Upload(IFormFile? file, CancellationToken cancellationToken)
    {
        // A null or zero-length upload is refused before any stream is opened or any operation is
        // started.
        if (file is null || file.Length == 0)
        {
            return this.AjaxFailure("فایلی انتخاب نشد.");
        }

        // await using disposes the upload stream when Upload returns. Any reading the operation
        // needs must therefore happen before StartUploadOperationAsync completes.
        await using var stream = file.OpenReadStream();
        var operation = await Extensions.StartUploadOperationAsync(
            ExtensionKind.Theme,
            stream,
            file.FileName,
            cancellationToken);

        if (operation.IsFailure)
        {
            return this.AjaxFailure(operation.Error.Message);
        }

        // Audit writes use CancellationToken.None, so a client disconnecting after the operation
        // has started does not skip the log. The entity key here is the operation Guid, not a
        // theme id.
        await activityLogger.LogAsync("theme.install.upload_started", "Theme", operation.Value.ToString(), cancellationToken: CancellationToken.None);

        return this.AjaxSuccess("فایل دریافت شد؛ بازرسی و نصب امن قالب آغاز شد.", new { operationId = operation.Value });
    }

    /// <summary>Polls an install operation; an operation of another
    /// extension kind is a 404 here.</summary>
    [HttpGet("operations/{operationId:guid}")]
    [RequirePermission("admin.themes.install")]
    public IActionResult Operation(Guid operationId)
    {
        // Operations of another extension kind get the same 404 as unknown ids, so this endpoint
        // only ever reports theme operations.
        var snapshot = Extensions.GetOperation(operationId);

        return snapshot is not null && snapshot.Kind == ExtensionKind.Theme
            ? Ok(new
            {
                stage = snapshot.Stage.ToString(),
                percent = snapshot.Percent,
                message = snapshot.Message,
                packageId = snapshot.PackageId,
                version = snapshot.Version,
                error = snapshot.Error,
                rolledBack = snapshot.RolledBack,
            })
            : NotFound();
    }

    /// <summary>Activates the selected theme and restarts the site so the
    /// theme module is loaded.</summary>
    [HttpPost("activate")]
    public async Task<IActionResult> Activate(string id)
    {
        var theme = registry.Find(id);
        if (theme is null)
        {
            TempData["Error"] = "قالب یافت نشد.";
            return RedirectToAction(nameof(Index));
        }

        // Incompatible and Faulted themes are refused outright. A theme in the MissingDependency
        // state passes this check and is caught by the loaded-plugin check that follows.
        if (theme.State is ThemeState.Incompatible or ThemeState.Faulted)
        {
            TempData["Error"] = "این قالب قابل استفاده نیست: " + theme.Error;
            return RedirectToAction(nameof(Index));
        }

        // The list holds each declared dependency id that has no loaded plugin; an empty list lets
        // activation continue.
        var missing = MissingRequirements(theme);
        if (missing is { Count: > 0 })
        {
            TempData["Error"] = "این قالب به افزونه‌های زیر نیاز دارد که نصب و فعال نیستند: "
                + string.Join("، ", missing);
            return RedirectToAction(nameof(Index));
        }

        // A referenced parent must be installed.
        if (theme.Parent is not null && theme.Parent.Length > 0 && registry.Find(theme.Parent) is null)
        {
            TempData["Error"] = "قالب والد «" + theme.Parent + "» نصب نیست.";
            return RedirectToAction(nameof(Index));
        }

        // Licence is the last gate, and only a licence refusal is written to the activity log; the
        // earlier refusals are not.
        var licence = licenseGate.Evaluate(ExtensionKind.Theme, theme.Id, theme.LicenseTier, theme.Distribution);

        if (!licence.IsGranted)
        {
            // The log keeps the raw reason; the operator sees its description.
            await activityLogger.LogAsync(
                "theme.activate.blocked",
                "Theme",
                theme.Id,
                licence.Reason,
                CancellationToken.None);
            TempData["Error"] = ExtensionGrantRefusals.Describe(licence.Reason);
            return RedirectToAction(nameof(Index));
        }

        // The setting is saved before the restart. If saving fails, no restart is attempted and no
        // activation is logged.
        var saved = await settings.SaveAsync(new ThemeSettings { ActivePublicTheme = theme.Id }, CancellationToken.None);
        if (saved.IsFailure)
        {
            TempData["Error"] = saved.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        await activityLogger.LogAsync("theme.activated", "Theme", theme.Id, cancellationToken: CancellationToken.None);

        // A failed restart is not undone: the theme stays saved, and the message says it takes
        // effect after the service restarts. The reason text includes the signed-in user's name,
        // which is empty when there is no identity.
        var restarted = restart.Restart($"theme '{theme.Id}' activated by '{User.Identity?.Name}'");
        TempData[restarted.IsFailure ? "Error" : "Success"] = restarted.IsFailure
            ? $"قالب ذخیره شد، اما راه‌اندازی مجدد خودکار انجام نشد ({restarted.Error.Message}). پس از راه‌اندازی مجدد سرویس، قالب جدید فعال می‌شود."
            : "قالب فعال شد؛ سایت در حال راه‌اندازی مجدد است تا ماژول قالب بارگذاری شود.";

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Deletes an installed theme's files. Restricted to themes that are not
    /// loaded and that no other theme declares as its parent. The list is
    /// updated after the next restart.
    /// </summary>
    [HttpPost("delete")]
    [RequirePermission("admin.themes.install")]
    public async Task<IActionResult> Delete(string id)
    {
        var theme = registry.Find(id);
        // A theme without a directory cannot be deleted and is reported as not found.
        if (theme is null || string.IsNullOrEmpty(theme.Directory))
        {
            TempData["Error"] = "قالب یافت نشد.";
            return RedirectToAction(nameof(Index));
        }

        // Blocks deleting any theme that the running site has loaded.
        if (theme.IsLoaded)
        {
            TempData["Error"] = "قالب فعال (یا قالب والدِ آن) قابل حذف نیست؛ ابتدا قالب دیگری را فعال کنید.";
            return RedirectToAction(nameof(Index));
        }

        // Parent matching ignores case, and only the first dependent theme found is named in the
        // error.
        var dependent = registry.All.FirstOrDefault(other =>
            other.Parent is { Length: > 0 } && other.Parent.Equals(theme.Id, StringComparison.OrdinalIgnoreCase));
        if (dependent is not null)
        {
            TempData["Error"] = "قالب «" + dependent.DisplayName + "» این قالب را به‌عنوان والد اعلام کرده است؛ ابتدا آن را حذف کنید.";
            return RedirectToAction(nameof(Index));
        }

        try
        {
            // Only IO and access errors are caught and reported. The registry is not touched, so
            // the theme stays listed until the next restart.
            Directory.Delete(theme.Directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TempData["Error"] = "حذف پوشهٔ قالب ناموفق بود: " + ex.Message;
            return RedirectToAction(nameof(Index));
        }

        await activityLogger.LogAsync("theme.deleted", "Theme", theme.Id, "v" + theme.Version, CancellationToken.None);

        TempData["Success"] = "قالب حذف شد. فهرست پس از راه‌اندازی مجدد بعدی بروزرسانی می‌شود.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Both branches return a list, so the caller's pattern check only ever sees a count. A
    /// dependency counts as met only when a plugin with that id (ignoring case) is loaded; an
    /// installed plugin that is not loaded still counts as missing.
    /// </summary>
    private List<string>? MissingRequirements(ThemeDescriptor theme)
    {
        if (theme.Dependencies.Count == 0)
        {
            return [];
        }

        return theme.Dependencies
            .Where(required => !plugins.Plugins.Any(plugin =>
                plugin.IsLoaded && string.Equals(plugin.Id, required, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Resolves a theme's screenshot to an absolute, path-confined file under its
    /// own folder; null when there is no image or it would escape the theme.
    /// </summary>
    private static string? ImagePath(Zenvavel.Framework.Core.Theming.ThemeDescriptor theme)
    {
        if (string.IsNullOrEmpty(theme.Directory) || string.IsNullOrEmpty(theme.Image))
        {
            return null;
        }

        // Both paths are made absolute so that ".." segments in Image are resolved before the
        // prefix check. Example: Directory /t/a with Image ../b/x.png resolves to /t/b/x.png,
        // which does not start with /t/a/ and yields null. Appending the separator stops a sibling
        // such as /t/ab from passing as a prefix of /t/a.
        var baseDir = Path.GetFullPath(theme.Directory);
        var target = Path.GetFullPath(Path.Combine(baseDir, theme.Image!));

        return target.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) && System.IO.File.Exists(target)
            ? target
            : null;
    }

    /// <summary>
    /// Any state not named here, including Faulted, maps to the generic error label.
    /// </summary>
    private static string DescribeState(ThemeDescriptor theme) => theme.State switch
    {
        ThemeState.Loaded => "بارگذاری‌شده",
        ThemeState.Enabled => "نصب‌شده",
        ThemeState.Incompatible => "ناسازگار",
        ThemeState.MissingDependency => "وابستگی ناقص",
        _ => "خطا"
    };
}
