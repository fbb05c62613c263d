/*
 * Restarts the running site while holding the coordinator's lock under the owner name
 * "application-restart". Under IIS it touches web.config and asks the updater to stop the
 * application after the response. Otherwise it requires the updater program, builds a restart
 * request in App_Data/updates/_restart and launches it, then stops after the response. The lock is
 * released in finally before that stop is scheduled, and IO or access failures become a
 * restart.failed result.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Web.Runtime;

/// <inheritdoc cref="IApplicationRestarter"/>
public sealed class ApplicationRestarter(
    UpdaterLauncher updater,
    OfflineOperationCoordinator coordinator,
    IHostEnvironment environment,
    ILogger<ApplicationRestarter> logger) : IApplicationRestarter
{
    private const string Owner = "application-restart";

    public Result Restart(string reason)
    {
        // If another owner holds the lock, nothing is touched and restart.busy is returned. Only
        // this path skips the finally release, because the try block has not been entered yet.
        if (!coordinator.TryAcquire(Owner))
        {
            return Result.Failure(new Error(
                "restart.busy",
                "عملیات نصب یا بروزرسانی دیگری در حال اجراست؛ راه‌اندازی مجدد انجام نشد."));
        }

        try
        {
            // Hosted under IIS the recycle is the application's; a web.config touch asks IIS for it.
            if (updater.IsHostedByIis)
            {
                // A failed touch only logs a warning, so this branch still reports success.
                TouchWebConfig();
                updater.StopApplicationAfterResponse($"a site restart ({reason})");
                return Result.Success();
            }

            if (!updater.IsAvailable)
            {
                return Result.Failure(new Error(
                    "restart.no_updater",
                    $"برنامه بروزرسان پیدا نشد ({updater.UpdaterPath}). بدون آن، توقف سرویس بازگشت خودکار ندارد."));
            }

            var requestDirectory = Path.Combine(environment.ContentRootPath, "App_Data", "updates", "_restart");
            var restart = updater.Launch(Path.Combine(requestDirectory, "restart-request.json"), updater.CreateRestartRequest(requestDirectory));
            if (restart.IsFailure)
            {
                return restart;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogError(exception, "Site restart could not be prepared.");
            return Result.Failure(new Error("restart.failed", $"آماده‌سازی راه‌اندازی مجدد ناموفق بود: {exception.Message}"));
        }
        finally
        {
            coordinator.Release(Owner);
        }

        // Reached only after a successful launch; by this point finally has already released the
        // lock.
        updater.StopApplicationAfterResponse($"a site restart ({reason})");
        return Result.Success();
    }

    private void TouchWebConfig()
    {
        try
        {
            var webConfig = Path.Combine(environment.ContentRootPath, "web.config");
            if (File.Exists(webConfig))
            {
                File.SetLastWriteTimeUtc(webConfig, DateTime.UtcNow);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Could not touch web.config to trigger a recycle.");
        }
    }
}
