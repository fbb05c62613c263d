using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Platform.Features.SystemUpdate.Services;

/// <summary>
/// Handles a "restart now" signal from the version-control service, restarting the site
/// the way the admin's restart button would.
/// </summary>
internal sealed class RestartSignalHandler : ISiteSignalHandler
{
    private readonly IServiceScopeFactory _scopeFactory;

    public RestartSignalHandler(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public string Command => "restart";

    /// <summary>
    /// Runs synchronously; the scope is disposed before the completed task is returned, which is
    /// fine because StartRestart does not await.
    /// </summary>
    public Task<string> HandleAsync(SiteSignal signal, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var result = scope.ServiceProvider
            .GetRequiredService<SystemUpdateService>()
            .StartRestart("remote signal from the version-control service");

        // A refusal (busy, no updater, failed preparation) is reported by its error code.
        return Task.FromResult(result.IsSuccess ? "restarting" : result.Error.Code);
    }
}
