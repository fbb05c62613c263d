/*
 * Runs the site's self-update and restart flows. StartUpdateAsync checks registration, the updater
 * and the service's current answer, then takes the shared offline-operation lock and the run
 * state. It then queues RunUpdateAsync as a background job, which downloads, verifies and extracts
 * the package, launches the updater with a request file and stops the site. StartRestart takes the
 * same lock under a different owner name and either hands the restart to the updater or stops the
 * site directly. Each failure return taken after the lock is acquired releases it under the owner
 * it was taken with, and progress and errors are written to the shared UpdateRunState.
 */
using System.IO;
using System.IO.Compression;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Web.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.SystemUpdate.Services;

/// <summary>
/// Drives a system update: ask the version-control service, download, verify, then hand
/// the actual replacing over to the updater and step aside.
/// </summary>
public sealed class SystemUpdateService
{
    private readonly IUpdateServiceClient _client;
    private readonly IUpdatePackageVerifier _verifier;
    private readonly ISystemVersionProvider _systemVersion;
    /// <summary>
    /// Registered as a singleton while this service is scoped, so every request and the background
    /// job see the same run state.
    /// </summary>
    private readonly UpdateRunState _state;
    private readonly IBackgroundJobScheduler _jobs;
    private readonly IHostEnvironment _environment;
    /// <summary>
    /// Used only to look up the optional activity logger.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Shared lock that keeps updates, restarts and other offline operations from overlapping,
    /// keyed by an owner name.
    /// </summary>
    private readonly OfflineOperationCoordinator _operationCoordinator;
    private readonly UpdaterLauncher _updater;
    private readonly ILogger<SystemUpdateService> _logger;

    public SystemUpdateService(
        IUpdateServiceClient client,
        IUpdatePackageVerifier verifier,
        ISystemVersionProvider systemVersion,
        UpdateRunState state,
        IBackgroundJobScheduler jobs,
        IHostEnvironment environment,
        IServiceProvider services,
        OfflineOperationCoordinator operationCoordinator,
        UpdaterLauncher updater,
        ILogger<SystemUpdateService> logger)
    {
        _client = client;
        _verifier = verifier;
        _systemVersion = systemVersion;
        _state = state;
        _jobs = jobs;
        _environment = environment;
        _services = services;
        _operationCoordinator = operationCoordinator;
        _updater = updater;
        _logger = logger;
    }

    /// <summary>
    /// Whether a newer version can be offered.
    /// </summary>
    public Task<Result<LatestVersionInfo>> CheckAsync(CancellationToken cancellationToken) =>
        _client.GetLatestAsync(cancellationToken);

    /// <summary>
    /// Downloads, verifies and applies the update in the background, and stops the site
    /// once the updater has taken over. Progress is reachable while it runs.
    /// </summary>
    public async Task<Result> StartUpdateAsync(string targetVersion, CancellationToken cancellationToken)
    {
        // Checked first so an unregistered site is refused before any network call.
        if (!_client.IsRegistered)
        {
            return Result.Failure(new Error(
                "update.not_registered", "سایت در سرویس بروزرسانی ثبت نشده است."));
        }

        // The launcher's own failure Result is returned unchanged, keeping its error code for
        // callers such as the signal handlers.
        var updater = _updater.RequireUpdater();
        if (updater.IsFailure)
        {
            return updater;
        }

        var writable = _updater.RequireWritableApplicationFiles();
        if (writable.IsFailure)
        {
            return writable;
        }

        // Check again right now rather than trusting what an earlier request saw.
        var latest = await _client.GetLatestAsync(cancellationToken).ConfigureAwait(false);
        if (latest.IsFailure)
        {
            return Result.Failure(latest.Error);
        }

        var info = latest.Value;
        // Tested before Available, so a release whose package is missing gets its own code instead
        // of update.none.
        if (info.PackageUnavailable)
        {
            return Result.Failure(new Error(
                "update.package_missing",
                "فایل بستهٔ آخرین نسخه روی سرویس کنترل نسخه موجود نیست و نصب ممکن نیست. با پشتیبانی تماس بگیرید."));
        }

        if (!info.Available || string.IsNullOrWhiteSpace(info.Version)
            || string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            return Result.Failure(new Error("update.none", "نسخه جدیدی برای نصب موجود نیست."));
        }

        // The version later becomes a directory name under App_Data/updates, so only a canonical
        // version string is let through.
        if (!SystemVersionNumber.IsCanonical(info.Version))
        {
            return Result.Failure(new Error(
                "update.bad_version", "نسخهٔ ارائه‌شده توسط سرویس کنترل نسخه معتبر نیست."));
        }

        // Exact ordinal match: if the caller asked for "2.1.0" but the service now offers "2.2.0",
        // this returns update.version_changed rather than installing a version the admin never
        // saw.
        if (!string.Equals(info.Version, targetVersion, StringComparison.Ordinal))
        {
            return Result.Failure(new Error(
                "update.version_changed",
                "نسخه ارائه‌شده توسط سرویس تغییر کرده است. دوباره «بررسی بروزرسانی» را بزنید."));
        }

        // The service's own comparison is passed along to the version check.
        if (!SystemVersionNumber.IsNewer(info.Version, _systemVersion.CurrentVersion, info.IsNewer))
        {
            return Result.Failure(new Error("update.already_current", "سیستم هم‌اکنون بروز است."));
        }

        // The lock is taken before the run state; if the state then refuses, the lock is released
        // so neither is left held.
        if (!_operationCoordinator.TryAcquire(CoreUpdateOwner))
        {
            return Result.Failure(new Error(
                "update.in_progress", "یک عملیات نصب، بروزرسانی یا راه‌اندازی مجدد دیگر در حال اجراست."));
        }

        if (!_state.TryStart(info.Version))
        {
            _operationCoordinator.Release(CoreUpdateOwner);
            return Result.Failure(new Error(
                "update.in_progress", "یک بروزرسانی دیگر در حال اجراست."));
        }

        // From here both the lock and the run state belong to the queued job; the job resolves its
        // own SystemUpdateService from the provider it is given, so this request-scoped instance
        // is not used after the request ends.
        try
        {
            // The download and install run as a background job, not within the request.
            await _jobs.EnqueueAsync(
                (provider, jobToken) =>
                    provider.GetRequiredService<SystemUpdateService>().RunUpdateAsync(info, jobToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The job never started — release the operation lock before rethrowing.
            _operationCoordinator.Release(CoreUpdateOwner);
            throw;
        }

        // Success means only that the job was queued; the lock stays held until RunUpdateAsync
        // fails or the site stops.
        return Result.Success();
    }

    /// <summary>
    /// Restarts the site without touching any files — the way to recover a site that an
    /// update left unreachable.
    /// </summary>
    public Result StartRestart(string reason)
    {
        // Same lock as an update but a different owner name, so a running update makes this return
        // restart.busy.
        if (!_operationCoordinator.TryAcquire(RestartOwner))
        {
            return Result.Failure(new Error(
                "restart.busy",
                "عملیات نصب یا بروزرسانی دیگری در حال اجراست؛ راه‌اندازی مجدد انجام نشد."));
        }

        // Also refused when the run state already tracks another operation; the lock just taken is
        // released first.
        if (!_state.TryStartRestart("سایت در حال راه‌اندازی مجدد است…"))
        {
            _operationCoordinator.Release(RestartOwner);
            return Result.Failure(new Error(
                "restart.busy", "عملیات دیگری در حال اجراست؛ راه‌اندازی مجدد انجام نشد."));
        }

        try
        {
            // Three cases: an available updater gets the restart handed to it, an IIS-hosted site
            // without one simply falls through to the stop, and any other host is refused.
            if (_updater.IsAvailable)
            {
                // Hand the restart to the updater so it can bring the site back up if it
                // does not recover — the whole point of the updater.
                var requestDir = Path.Combine(
                    _environment.ContentRootPath, "App_Data", "updates", "_restart");
                // The request is written as restart-request.json under App_Data/updates/_restart,
                // and the updater is launched with that file.
                var launched = _updater.Launch(
                    Path.Combine(requestDir, "restart-request.json"),
                    _updater.CreateRestartRequest(requestDir));

                if (launched.IsFailure)
                {
                    // Resetting to Idle with 0 and an empty message undoes the status set by
                    // TryStartRestart before the lock is given back.
                    _state.Report(UpdateStage.Idle, 0, string.Empty);
                    _operationCoordinator.Release(RestartOwner);
                    return Result.Failure(new Error("restart.failed", launched.Error.Message));
                }
            }
            else if (!_updater.IsHostedByIis)
            {
                // Without the updater only an IIS-hosted site is stopped and left to IIS
                // to bring back.
                _state.Report(UpdateStage.Idle, 0, string.Empty);
                _operationCoordinator.Release(RestartOwner);
                return Result.Failure(new Error(
                    "restart.no_updater",
                    "برنامه بروزرسان پیدا نشد (" + _updater.UpdaterPath + "). "
                    + "بدون آن، توقف سرویس بازگشت خودکار ندارد."));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing was handed over, so stopping now would strand the site down.
            _state.Report(UpdateStage.Idle, 0, string.Empty);
            _operationCoordinator.Release(RestartOwner);
            _logger.LogError(ex, "Site restart could not be prepared.");
            return Result.Failure(
                new Error("restart.failed", "آماده‌سازی راه‌اندازی مجدد ناموفق بود: " + ex.Message));
        }

        // Reached only after a successful launch or on IIS without an updater; stopping after the
        // response lets the caller still receive the success result.
        _updater.StopApplicationAfterResponse("a site restart (" + reason + ")");
        return Result.Success();
    }

    /// <summary>
    /// Downloads, verifies and unpacks the package under App_Data, which the update leaves
    /// alone, then launches the updater and stops the site.
    /// </summary>
    internal async Task RunUpdateAsync(LatestVersionInfo info, CancellationToken cancellationToken)
    {
        // Read before the try so the catch can include it in the log.
        var version = info.Version;
        try
        {
            // Checked again because this method takes the info straight from the queued job, and
            // the version is about to become a path segment.
            if (!SystemVersionNumber.IsCanonical(version))
            {
                _state.Fail("نسخهٔ ارائه‌شده توسط سرویس کنترل نسخه معتبر نیست.");
                _operationCoordinator.Release(CoreUpdateOwner);
                return;
            }

            // Each version gets its own folder under App_Data/updates, which holds the package,
            // staging, backup, log and request file.
            var workRoot = Path.Combine(_environment.ContentRootPath, "App_Data", "updates", version);
            Directory.CreateDirectory(workRoot);
            var packagePath = Path.Combine(workRoot, "package.zip");

            // Progress p is a fraction, so 0.37 is shown as 37; the cast truncates, so 0.999 shows
            // 99.
            _state.Report(UpdateStage.Downloading, 0, "در حال دانلود بسته بروزرسانی…");
            var downloaded = await _client.DownloadAsync(
                info.DownloadUrl,
                packagePath,
                info.FileSizeBytes,
                new Progress<double>(p => _state.Report(
                    UpdateStage.Downloading, (int)(p * 100), "در حال دانلود بسته بروزرسانی…")),
                cancellationToken).ConfigureAwait(false);
            // Each failure below marks the run failed and releases the lock, since no stop will
            // follow.
            if (downloaded.IsFailure)
            {
                _state.Fail(downloaded.Error.Message);
                _operationCoordinator.Release(CoreUpdateOwner);
                return;
            }

            // The hash and signature both come from the service's latest-version answer.
            _state.Report(UpdateStage.Verifying, 100, "در حال بررسی صحت و امضای دیجیتال بسته…");
            var verified = _verifier.Verify(packagePath, info.Sha256, info.Signature);
            if (verified.IsFailure)
            {
                // Keeping an unverified archive would give a tampered file a head start.
                TryDelete(packagePath);
                _state.Fail(verified.Error.Message);
                _operationCoordinator.Release(CoreUpdateOwner);
                return;
            }

            _state.Report(UpdateStage.Extracting, 100, "در حال باز کردن بسته…");
            var stagingPath = Path.Combine(workRoot, "staging");
            // A staging folder left by an earlier attempt at the same version is removed, since
            // ExtractToDirectory without overwrite throws when a file already exists.
            if (Directory.Exists(stagingPath))
            {
                Directory.Delete(stagingPath, recursive: true);
            }
            ZipFile.ExtractToDirectory(packagePath, stagingPath);
            // Once extracted, only the staging copy is needed.
            TryDelete(packagePath);

            _state.Report(UpdateStage.Launching, 100, "در حال اجرای برنامه بروزرسان…");
            // The request file is written next to staging so the updater finds everything for this
            // version in one folder.
            var launched = _updater.Launch(
                Path.Combine(workRoot, "update-request.json"),
                CoreRequest(version, workRoot, stagingPath));
            if (launched.IsFailure)
            {
                _state.Fail(launched.Error.Message);
                _operationCoordinator.Release(CoreUpdateOwner);
                return;
            }

            // Logged only after the updater launched, just before the site stops.
            await LogActivityAsync(version, cancellationToken).ConfigureAwait(false);

            _state.Report(UpdateStage.WaitingRestart, 100,
                "برنامه برای اعمال بروزرسانی متوقف می‌شود و به‌صورت خودکار دوباره بالا می‌آید…");

            // On success the lock is not released; the site stops while still holding it.
            _updater.StopApplicationAfterResponse("a core update to " + version);
        }
        catch (Exception ex)
        {
            // Any exception, including extraction errors or cancellation, ends here and fails the
            // run.
            _logger.LogError(ex, "System update to {Version} failed.", version);
            _state.Fail("بروزرسانی ناموفق بود: " + ex.Message);
            _operationCoordinator.Release(CoreUpdateOwner);
        }
    }

    /// <summary>
    /// Paths the updater must not touch: the site's own configuration, data, plugins,
    /// themes and the updater itself.
    /// </summary>
    private static readonly string[] ProtectedPaths =
    [
        "appsettings.Local.json",
        "App_Data/",
        "plugins/",
        "themes/",
        "updater/",
        "app_offline.htm"
    ];

    /// <summary>
    /// Owner names passed to the coordinator; releases must use the same name that acquired.
    /// </summary>
    private const string CoreUpdateOwner = "core-update";
    private const string RestartOwner = "site-restart";

    /// <summary>
    /// Backup and log paths sit inside the version's work folder, which is itself inside the
    /// protected App_Data folder.
    /// </summary>
    private UpdaterRequest CoreRequest(string version, string workRoot, string stagingPath) => new()
    {
        Product = _updater.ProductCode,
        Version = version,
        AppPath = _updater.ContentRootPath,
        StagingPath = stagingPath,
        BackupPath = Path.Combine(workRoot, "backup"),
        LogPath = Path.Combine(workRoot, "update.log"),
        ProtectedPaths = ProtectedPaths,
        VersionFileName = "version.json"
    };

    /// <summary>
    /// The activity logger is optional; when none is registered nothing is recorded.
    /// </summary>
    private async Task LogActivityAsync(string version, CancellationToken cancellationToken)
    {
        var logger = _services.GetService<IActivityLogger>();
        if (logger is not null)
        {
            await logger.LogAsync(
                    "system.update.started",
                    "System",
                    version,
                    $"بروزرسانی سیستم از نسخه {_systemVersion.CurrentVersion} به {version} آغاز شد.",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only IOException is swallowed; an UnauthorizedAccessException, for example, propagates to
    /// RunUpdateAsync's catch.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
