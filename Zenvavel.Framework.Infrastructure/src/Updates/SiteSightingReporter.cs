using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Hosting;
using Zenvavel.Framework.Core.Installation;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Reports a host that is serving traffic without a licence, once.
///
/// Only a public host name is reported; a request to a non-public host or a host
/// that cannot be normalized is not.
/// </summary>
public sealed class SiteSightingReporter : ISiteSightingReporter
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<UpdateOptions> _optionsMonitor;
    private readonly IInstallationState _installationState;
    private readonly IServerFingerprintProvider _fingerprintProvider;
    private readonly ISystemVersionProvider _systemVersion;

    private readonly ISiteLicenseBypass _bypass;
    private readonly ILogger<SiteSightingReporter> _logger;

    // 0 = not yet reported, 1 = reported or nothing to report.
    private int _state;

    public SiteSightingReporter(IServiceScopeFactory scopeFactory,
                                IOptionsMonitor<UpdateOptions> optionsMonitor,
                                IInstallationState installationState,
                                IServerFingerprintProvider fingerprintProvider,
                                ISystemVersionProvider systemVersion,
                                ISiteLicenseBypass bypass,
                                ILogger<SiteSightingReporter> logger)
    {
        _scopeFactory = scopeFactory;
        _optionsMonitor = optionsMonitor;
        _installationState = installationState;
        _fingerprintProvider = fingerprintProvider;
        _systemVersion = systemVersion;
        _bypass = bypass;
        _logger = logger;
    }

    /// <summary>
    /// Once _state is 1 it never returns to 0 in this instance.
    /// </summary>
    public bool IsCompleted
        // A host under the licence bypass is never reported.
        => _bypass.IsEnabled || Volatile.Read(ref _state) != 0;

    /// <summary>
    /// Records a sighting if the host is not installed or not registered.
    /// Cheap to call on every request: once it has reported, it never runs again.
    /// </summary>
    public void Observe(string? host, string? scheme)
    {
        if (IsCompleted)
        {
            return;
        }

        // Installed and registered retires the reporter for good, even if registration is lost
        // later.
        var state = DetermineState();
        if (state is null)
        {
            // Installed and registered: nothing to report. Retire permanently.
            Volatile.Write(ref _state, 1);
            return;
        }

        // Only a public host name is reported.
        if (!PublicHostPolicy.IsPublic(host) ||
            !SiteBinding.TryNormalizeHost(host, out var normalizedHost))
        {
            return;
        }

        // Only the caller that moves 0 to 1 sends; concurrent callers return here.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
        {
            return;
        }

        // The state string comes from DetermineState: "not-installed" is checked before
        // "unregistered".
        var report = new SiteSightingReport(
            _optionsMonitor.CurrentValue.ProductCode,
            normalizedHost!,
            string.IsNullOrWhiteSpace(scheme) ? null : $"{scheme}://{normalizedHost}",
            _fingerprintProvider.Fingerprint,
            _fingerprintProvider.ServerInfo,
            _systemVersion.CurrentVersion,
            state);

        // Fire and forget. The request that triggered this is already served, and
        // a slow or unreachable vendor must not be able to stall a live response.
        _ = Task.Run(() => SendAsync(report));
    }

    private string? DetermineState()
    {
        if (!_installationState.IsInstalled)
        {
            return "not-installed";
        }

        if (!_optionsMonitor.CurrentValue.IsRegistered)
        {
            return "unregistered";
        }

        return null;
    }

    private async Task SendAsync(SiteSightingReport report)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var client = scope.ServiceProvider.GetRequiredService<IUpdateServiceClient>();

            // An independent deadline: the caller's request lifetime must not decide
            // whether a vendor sighting is attempted.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Twenty seconds from here, whatever the request that triggered it.
            var result = await client.ReportSightingAsync(report, timeout.Token).ConfigureAwait(false);

            _logger.LogDebug("Unlicensed-deployment report for {Host} ({State}): {Outcome}.",
                             report.Host, report.State,
                             result.IsSuccess ? "accepted" : result.Error.Message);
        }
        catch (Exception exception)
        {
            // A lost report costs nothing: the host is served anyway.
            _logger.LogDebug("Unlicensed-deployment report failed: {Error}", exception.Message);
        }
    }
}
