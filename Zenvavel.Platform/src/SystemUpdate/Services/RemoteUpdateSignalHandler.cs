using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Platform.Features.SystemUpdate.Services;

/// <summary>
/// Handles an "update now" signal from the version-control service: it checks the
/// version-control service for the update and installs it — the same path an admin's
/// "Install update" button takes.
/// </summary>
internal sealed class RemoteUpdateSignalHandler : ISiteSignalHandler
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RemoteUpdateSignalHandler> _logger;

    public RemoteUpdateSignalHandler(
        IServiceScopeFactory scopeFactory,
        ILogger<RemoteUpdateSignalHandler> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public string Command => "update";

    /// <summary>
    /// Returns a short status code to the version-control service: check_failed, no_version,
    /// already_current, started, or the error code from StartUpdateAsync.
    /// </summary>
    public async Task<string> HandleAsync(SiteSignal signal, CancellationToken cancellationToken)
    {
        // The handler is a singleton, so the scoped services come from a scope of its own.
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;

        // The version-control service is asked again rather than trusting an earlier answer.
        var latest = await services
            .GetRequiredService<IUpdateServiceClient>()
            .GetLatestAsync(cancellationToken)
            .ConfigureAwait(false);
        if (latest.IsFailure)
        {
            return "check_failed";
        }

        var info = latest.Value;
        // An empty or blank version is treated as no update available, so StartUpdateAsync is
        // never called with a blank target.
        if (!info.Available || string.IsNullOrWhiteSpace(info.Version))
        {
            return "no_version";
        }

        if (!info.IsNewer)
        {
            return "already_current";
        }

        // StartUpdateAsync re-checks that an update is still available before doing
        // anything, so a signal racing a newer release (or an in-flight install) is safe.
        var started = await services
            .GetRequiredService<SystemUpdateService>()
            .StartUpdateAsync(info.Version, cancellationToken)
            .ConfigureAwait(false);

        if (started.IsFailure)
        {
            _logger.LogWarning(
                "Remote update signal could not start an update: {Error}", started.Error.Message);
            // The error code goes back as the reply, for example update.in_progress when an
            // install is already running.
            return started.Error.Code;
        }

        _logger.LogInformation(
            "Remote update to {Version} started by the version-control service.", info.Version);
        return "started";
    }
}
