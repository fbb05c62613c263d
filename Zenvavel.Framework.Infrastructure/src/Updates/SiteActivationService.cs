/*
 * Activates a site in one flow: the request host is normalized, then, behind a gate that admits
 * one caller at a time, the host is registered through an update service client from a new scope.
 * On success, the issued site id, key, domain and signing key go to the writable config store, the
 * lease goes to the lease store, and the lock state is refreshed. The code then polls the options
 * until the new site id appears, synchronizes the license and refreshes the lock state again. A
 * pending domain transfer comes back as a success with no lease, while any other registration
 * failure or a missing lease comes back as a failure.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Configuration;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Turns a verified license code into a running, entitled, activated site.
/// </summary>
/// <remarks>
/// Registers the host with the update service, stores the issued site identity in the
/// writable configuration, accepts the issued lease and synchronizes the license state.
/// Activations run one at a time.
/// </remarks>
public sealed class SiteActivationService(
    IServiceScopeFactory scopeFactory,
    IOptionsMonitor<UpdateOptions> optionsMonitor,
    IWritableConfigStore configStore,
    ISiteLeaseStore leaseStore,
    ISiteLockState lockState,
    ISiteLicenseSynchronizer synchronizer,
    ISystemVersionProvider systemVersion,
    ILogger<SiteActivationService> logger) : ISiteActivationService
{
    /// <summary>
    /// An initial and maximum count of 1 makes this a mutex, so two activations never write
    /// configuration or leases at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<Result<SiteActivationOutcome>> ActivateAsync(
        string host,
        string siteUrl,
        string licenseCode,
        CancellationToken cancellationToken = default)
    {
        // An invalid host fails before the gate is taken, so a malformed request never waits
        // behind a running activation.
        if (!SiteBinding.TryNormalizeHost(host, out var normalizedHost))
        {
            return Result.Failure<SiteActivationOutcome>(new Error(
                "activation.invalid_host",
                "دامنه این درخواست برای فعال\u200Cسازی معتبر نیست."));
        }

        // If cancellation fires while waiting, the gate was never taken and the try/finally below
        // is never entered.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ActivateCoreAsync(normalizedHost, siteUrl, licenseCode, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The gate is released even when registration or a store write throws; without this,
            // every later activation would block forever.
            _gate.Release();
        }
    }

    private async Task<Result<SiteActivationOutcome>> ActivateCoreAsync(
        string host,
        string siteUrl,
        string licenseCode,
        CancellationToken cancellationToken)
    {
        // This value is read before registration, so the comparison at the end measures the change
        // made by this call alone.
        var previousSiteId = optionsMonitor.CurrentValue.SiteId;

        using var scope = scopeFactory.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<IUpdateServiceClient>();

        var registered = await client.RegisterAsync(
            host,
            siteUrl,
            systemVersion.CurrentVersion,
            licenseCode,
            cancellationToken).ConfigureAwait(false);
        if (registered.IsFailure)
        {
            // A pending domain transfer is not a rejected license code: it is reported as
            // an outcome awaiting approval, and no lease is issued.
            if (registered.Error.Code == "update.transfer_pending")
            {
                logger.LogInformation(
                    "Activation of {Host} recorded a domain-transfer request awaiting approval.", host);
                return Result.Success(new SiteActivationOutcome(registered.Error.Message, true, false, null, null));
            }

            logger.LogWarning(
                "Activation of {Host} refused: {Error}", host, registered.Error.Message);
            return Result.Failure<SiteActivationOutcome>(registered.Error);
        }

        var issued = registered.Value;
        if (issued.Lease is null)
        {
            return Result.Failure<SiteActivationOutcome>(new Error(
                "activation.no_lease",
                "سرویس کنترل نسخه مجوز فعال\u200Cسازی صادر نکرد."));
        }

        // Identity first, then the lease.
        await configStore.SetAsync(
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Zenvavel:Updates:SiteId"] = issued.SiteId.ToString(),
                ["Zenvavel:Updates:SiteKey"] = issued.SiteKey,
                ["Zenvavel:Updates:SiteDomain"] = host,
                ["Zenvavel:Updates:SigningPublicKey"] = issued.SigningPublicKeyPem,
            },
            cancellationToken).ConfigureAwait(false);
        leaseStore.Accept(issued.Lease);
        // Refreshing here lets the lock state see the new lease even if the configuration wait
        // below times out.
        lockState.Refresh();

        // Synchronizing before the options show the new site id would run against the old
        // identity.
        await WaitForConfigurationAsync(issued.SiteId.ToString(), cancellationToken).ConfigureAwait(false);
        await synchronizer.SynchronizeAsync(cancellationToken).ConfigureAwait(false);
        // A second refresh is needed because synchronization can change the license state.
        lockState.Refresh();

        // If no site id was configured before, this counts as a rotation, because null never
        // equals the issued id.
        var rotated = !string.Equals(previousSiteId, issued.SiteId.ToString(), StringComparison.OrdinalIgnoreCase);
        logger.LogInformation(
            "Site activated for {Host} on the {Edition} plan (identity {Change}).",
            host,
            issued.Edition ?? "unknown",
            rotated ? "issued" : "unchanged");

        // A successful activation can still report a locked site, and then the message asks the
        // user to reload.
        return Result.Success(new SiteActivationOutcome(
            lockState.IsLocked
                ? "لایسنس ثبت شد، اما سایت هنوز فعال نشده است. چند لحظه بعد صفحه را تازه کنید."
                : "سایت با موفقیت فعال شد.",
            false,
            rotated,
            issued.Edition,
            issued.LicenseExpiresAtUtc));
    }

    /// <summary>
    /// Waits, briefly, for the identity just issued to reach the running configuration.
    /// </summary>
    private async Task WaitForConfigurationAsync(string expectedSiteId, CancellationToken cancellationToken)
    {
        // Up to 25 checks, 200 ms apart.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            if (string.Equals(optionsMonitor.CurrentValue.SiteId, expectedSiteId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The worst case is about 5 seconds, from 25 checks 200 ms apart; cancellation here
            // throws after the configuration and lease have already changed.
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        // A timeout is only logged, and the activation goes on to synchronize and report success.
        logger.LogWarning("The activated site identity was not visible to configuration within the wait window.");
    }
}
