/*
 * Looks for a pending restore archive at the fixed path zenvavel-restore/backup.pbz under the
 * content root. If no file exists there, it returns null silently. If the file cannot be opened,
 * it logs a warning and returns null. Otherwise it returns a RestorePayload holding the path and
 * the archive's manifest.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Infrastructure.Backups;

namespace Zenvavel.Platform.Features.Installer.Services;

/// <summary>
/// بسته بازگردانی در انتظار را از یک مسیر ثابت در ریشه برنامه پیدا می‌کند.
/// </summary>
public sealed class RestorePayloadLocator
{
    private readonly IHostEnvironment _environment;
    private readonly ILogger<RestorePayloadLocator> _logger;

    public RestorePayloadLocator(IHostEnvironment environment, ILogger<RestorePayloadLocator> logger)
    {
        _environment = environment;
        _logger = logger;
    }

    /// <summary>بسته در انتظار را برمی‌گرداند؛ یا <c>null</c> اگر نباشد.</summary>
    public RestorePayload? Find()
    {
        var path = Path.Combine(
            _environment.ContentRootPath,
            "zenvavel-restore/backup.pbz".Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
        {
            return null;
        }

        var opened = BackupArchiveReader.Open(path);
        if (opened.IsFailure)
        {
            _logger.LogWarning(
                "A restore payload was found at {Path} but could not be read: {Error}",
                path,
                opened.Error.Message);
            return null;
        }

        // The archive is disposed when Find returns; the payload keeps the path so the archive can
        // be opened again.
        using var archive = opened.Value;
        return new RestorePayload(path, archive.Manifest);
    }
}
