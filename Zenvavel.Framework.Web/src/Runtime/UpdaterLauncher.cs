using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Web.Runtime;

// Owns the committed boundary: serialize the durable request atomically, start Zenvavel.Updater as a normal
// user process (Kestrel keeps running), and only then stop the host so the updater can replace the locked
// files. There is deliberately no replace / rollback logic for the application here — that is the external
// updater's job.
public sealed class UpdaterLauncher(
    IOptionsMonitor<UpdateOptions> optionsMonitor, IHostEnvironment environment, IHostApplicationLifetime lifetime, IServer server, ISystemVersionProvider versionProvider, ILogger<UpdaterLauncher> logger
)
{
    private const string PendingSuffix = ".pending";

    /// <summary>
    /// Web defaults give camelCase names; nulls are omitted so optional fields such as Environment
    /// are left out of the request.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // The stop waits until the response has been sent and given a moment to reach the client.
    private static readonly TimeSpan ShutdownDelay = TimeSpan.FromSeconds(3);

    // Files the updater has to replace. Probing verifies that the current process can open them for writing.
    private static readonly string[] ReplaceableProbeFiles = ["web.config", "appsettings.json"];

    public bool IsHostedByIis => Environment.GetEnvironmentVariable("APP_POOL_ID") is not null;

    public bool IsRelaunchExternallyOwned => IsHostedByIis || environment.IsDevelopment() || Debugger.IsAttached;

    public string UpdaterPath
    {
        get
        {
            var configured = optionsMonitor.CurrentValue.UpdaterPath;
            // A relative path resolves against the content root rather than the process working
            // directory.
            return Path.IsPathRooted(configured) ? Path.GetFullPath(configured) : Path.GetFullPath(Path.Combine(environment.ContentRootPath, configured));
        }
    }

    public bool IsAvailable => File.Exists(UpdaterPath);

    public string ContentRootPath => Path.GetFullPath(environment.ContentRootPath);

    public string ProductCode => optionsMonitor.CurrentValue.ProductCode;

    public Result RequireUpdater() => IsAvailable
        ? Result.Success()
        : Result.Failure(new Error("update.no_updater", $"برنامه بروزرسان پیدا نشد ({UpdaterPath}). فایل Zenvavel.Updater.exe را در مسیر تنظیم‌شده قرار دهید."));

    // The updater replaces files under the content root, so it must run as a user that can do that. If this
    // process can read the install but has no write rights, the doomed plan is refused now with an actionable
    // grant in the message instead of failing later with the files half replaced.
    public Result RequireWritableApplicationFiles()
    {
        var probe = Path.Combine(ContentRootPath, $".zenvavel-write-probe-{Guid.NewGuid():N}");

        try
        {
            // CreateNew with a random name never touches an existing file, and DeleteOnClose
            // removes the probe whether or not the write succeeds.
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            stream.WriteByte(0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogError(exception, "The application folder {AppRoot} is not writable by this process.", ContentRootPath);
            return Result.Failure(ReadOnlyError(ContentRootPath, isFolder: true));
        }

        foreach (var name in ReplaceableProbeFiles)
        {
            var path = Path.Combine(ContentRootPath, name);
            // A missing file is skipped because there is nothing to check for replacement.
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                // Opening for write is enough to prove access; the file is not changed.
                // FileShare.ReadWrite keeps the running host's own open handles from failing the
                // check.
                using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }
            }
            catch (UnauthorizedAccessException exception)
            {
                logger.LogError(exception, "The application file {Path} cannot be replaced by this process.", path);
                return Result.Failure(ReadOnlyError(path, isFolder: false));
            }
            catch (IOException exception)
            {
                // An IOException here, such as a sharing conflict, says nothing about permissions,
                // so only an access denial refuses the plan.
                logger.LogWarning(exception, "Could not probe {Path} for write access; continuing.", path);
            }
        }

        return Result.Success();
    }

    private static Error ReadOnlyError(string path, bool isFolder) => new(
        isFolder ? "update.app_root_readonly" : "update.app_files_readonly",
        $"{(isFolder ? $"پوشهٔ برنامه ({path}) برای این سایت قابل نوشتن نیست" : $"فایل {path} برای این سایت قابل جایگزینی نیست")}، بنابراین بروزرسانی نمی‌تواند فایل‌ها را جایگزین کند و در میانهٔ کار برمی‌گردد. روی پوشهٔ برنامه و همهٔ فایل‌های داخل آن به کاربر Application Pool دسترسی Modify بدهید (در PowerShell: icacls \"<app-folder>\" /grant \"IIS AppPool\\<pool>:(OI)(CI)M\" /T) و دوباره تلاش کنید.");

    public UpdaterRestart CreateRestartInstruction()
    {
        var addresses = server.Features.Get<IServerAddressesFeature>()?.Addresses;

        return new UpdaterRestart(
            IsRelaunchExternallyOwned || Environment.ProcessPath is null ? "none" : "exe",
            Environment.ProcessPath, ContentRootPath,
            addresses is { Count: > 0 } ? new Dictionary<string, string> { ["ASPNETCORE_URLS"] = string.Join(';', addresses) } : null);
    }

    public UpdaterRequest CreateRestartRequest(string workRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);

        var staging = Path.Combine(workRoot, "staging");

        // Clearing staging first means a restart request never carries files left by an earlier
        // operation.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        Directory.CreateDirectory(staging);

        return new UpdaterRequest
        {
            SchemaVersion = 1,
            Operation = "restart",
            OperationId = FormattableString.Invariant($"restart-{DateTime.UtcNow:yyyyMMddHHmmssfff}"),
            Product = ProductCode,
            Version = versionProvider.CurrentVersion,
            AppPath = ContentRootPath,
            StagingPath = staging,
            BackupPath = Path.Combine(workRoot, "backup"),
            LogPath = Path.Combine(workRoot, "restart.log"),
            ResultPath = Path.Combine(workRoot, "result.json"),
        };
    }

    public Result Launch(string requestPath, UpdaterRequest request)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestPath);
        ArgumentNullException.ThrowIfNull(request);

        var updater = RequireUpdater();

        if (updater.IsFailure)
        {
            return updater;
        }

        // The updater gets this process's id, and a restart instruction is built only when the
        // caller left none.
        var withIdentity = request with { ProcessId = Environment.ProcessId, Restart = request.Restart ?? CreateRestartInstruction() };

        // Promote before the updater starts, so the staged build is the one that runs.
        PromotePendingUpdater();

        try
        {
            // The request is written completely before the updater starts, so the updater never
            // reads a partial file.
            WriteAtomic(requestPath, JsonSerializer.Serialize(withIdentity, Json));

            var executable = UpdaterPath;
            // Failure to start the process surfaces as Win32Exception, which is caught below with
            // the IO errors.
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                ArgumentList = { "--request", requestPath },
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            logger.LogError(exception, "Zenvavel.Updater could not be launched from {UpdaterPath}.", UpdaterPath);
            return Result.Failure(new Error("update.launch_failed", $"اجرای برنامه updater ناموفق بود: {exception.Message}"));
        }
    }

    // Replaces the updater with the staged copies (*.pending) that sit beside it.
    //
    // Each file already in place is copied aside before its replacement goes in, and the copies are removed
    // only once every staged file is installed, so a failed promotion does not leave the machine without an
    // updater.
    private void PromotePendingUpdater()
    {
        string directory;

        try
        {
            // Any failure to resolve the updater folder skips promotion, and the launch goes on
            // with whatever updater is in place.
            directory = Path.GetDirectoryName(Path.GetFullPath(UpdaterPath))!;

            if (!Directory.Exists(directory))
            {
                return;
            }
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException)
        {
            return;
        }

        string[] pending;

        try
        {
            pending = Directory.GetFiles(directory, "*" + PendingSuffix, SearchOption.TopDirectoryOnly);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        if (pending.Length == 0)
        {
            return;
        }

        // Installed files are tracked with their backups, so an interrupted promotion puts every file back
        // rather than leaving a half-installed new set behind the old exe.
        var installed = new List<(string Target, string? Backup)>();

        try
        {
            foreach (var file in pending)
            {
                // Strips ".pending" to get the installed name, e.g. "Zenvavel.Updater.exe.pending"
                // becomes "Zenvavel.Updater.exe".
                var target = file[..^PendingSuffix.Length];
                string? backup = null;

                if (File.Exists(target))
                {
                    backup = target + ".previous";
                    File.Copy(target, backup, overwrite: true);
                }

                // The target is recorded as installed only after its copy succeeds, so the restore
                // loop never touches a file this pass did not write.
                File.Copy(file, target, overwrite: true);
                installed.Add((target, backup));
            }

            // Staged files and backups are removed only after every staged file is in place; until then
            // each backup is still needed for the restore loop below, and each staged file for a later launch.
            foreach (var (target, backup) in installed)
            {
                TryDelete(target + PendingSuffix);

                if (backup is not null)
                {
                    TryDelete(backup);
                }
            }

            logger.LogWarning("Promoted {Count} staged updater file(s) in {Directory}.", installed.Count, directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogError(exception, "Could not promote the staged updater; restoring the previous one and continuing with it.");

            foreach (var (target, backup) in installed)
            {
                // A target with no backup did not exist before promotion, so removing it restores
                // the earlier state.
                if (backup is null)
                {
                    TryDelete(target);
                    continue;
                }

                try
                {
                    File.Copy(backup, target, overwrite: true);
                    TryDelete(backup);
                }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                {
                    logger.LogCritical(inner, "The updater at {Target} could not be restored from {Backup}. Restore it by hand before the next offline operation.", target, backup);
                }
            }
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(exception, "Could not remove {Path} after promoting the updater.", path);
        }
    }

    public void StopApplicationAfterResponse(string reason)
    {
        logger.LogWarning("Stopping the application for {Reason}.", reason);

        // Fire and forget: the stop runs after the delay so the response can reach the client first.
        _ = Task.Run(async () =>
        {
            // The delay gives the response time to be sent before the host stops; its length is
            // ShutdownDelay.
            await Task.Delay(ShutdownDelay).ConfigureAwait(false);
            lifetime.StopApplication();
        }, CancellationToken.None);
    }

    private static void WriteAtomic(string path, string content)
    {
        var directory = Path.GetDirectoryName(path)!; Directory.CreateDirectory(directory);
        // The temporary file sits in the target's folder so the move is a rename on the same
        // volume. The random part keeps concurrent writers apart.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");

        try { File.WriteAllText(temporaryPath, content); File.Move(temporaryPath, path, overwrite: true); }
        finally { try { File.Delete(temporaryPath); } catch (IOException) { } }
    }
}

// One replaceable binary listed in the staged manifest: its path, size and SHA-256 digest.
public sealed record UpdaterFile(string Path, long Size, string Sha256);

// | Mode   | Behavior                                                          | Used when                                 |
// |--------|-------------------------------------------------------------------|-------------------------------------------|
// | `none` | Something outside the updater relaunches the host                 | IIS, development launch, attached debugger, or no process path |
// | `exe`  | The updater starts `ExePath` after replacing the package          | Any other host                            |
public sealed record UpdaterRestart(string Mode, string? ExePath, string WorkingDirectory, IReadOnlyDictionary<string, string>? Environment);
