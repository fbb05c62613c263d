using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Lease delivery lands in the store first and the lock state is refreshed after every outcome, so
/// the served decision always reflects what the store now holds.
/// </summary>
public sealed class SiteLicenseSynchronizer : ISiteLicenseSynchronizer
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISiteLeaseStore _leaseStore;
    private readonly ISiteLockState _lockState;
    private readonly ILogger<SiteLicenseSynchronizer> _logger;

    public SiteLicenseSynchronizer(IServiceScopeFactory scopeFactory,
                                   ISiteLeaseStore leaseStore,
                                   ISiteLockState lockState,
                                   ILogger<SiteLicenseSynchronizer> logger)
    {
        _scopeFactory = scopeFactory;
        _leaseStore = leaseStore;
        _lockState = lockState;
        _logger = logger;
    }

    /// <summary>
    /// Verifies and stores a delivered lease. Returns true when it was adopted;
    /// a non-verifying body is simply ignored. Deliberately does no network I/O.
    /// </summary>
    public bool ApplyPushedLease(SignedLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        var stored = _leaseStore.Accept(lease);
        // Refreshed whether or not the lease was adopted, so the decision is recomputed from the
        // store as it stands.
        _lockState.Refresh();
        return stored is not null;
    }

    public async Task<bool> SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        // A new scope per call; the client lives only until this method returns.
        using var scope = _scopeFactory.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<IUpdateServiceClient>();
        if (!client.IsRegistered)
        {
            _lockState.Refresh();
            return false;
        }

        // A lease can also be pushed in through ApplyPushedLease. Polling is the
        // fallback, and the sole delivery path on a fresh installation.
        var validationNonce = CreateValidationNonce();
        var result = await client.GetLeaseAsync(validationNonce, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            // Keep the last lease: a failed refresh must not by itself lock the site.
            _logger.LogDebug("Site lease was not refreshed: {Error}", result.Error.Message);
            _lockState.Refresh();
            return false;
        }

        // Read before AcceptOnline, so the comparison below sees the generation from before this
        // call; 0 when nothing is stored yet.
        var previousGeneration = _leaseStore.Read().Lease?.BindingGeneration ?? 0;
        // The nonce sent with the request is the one handed to the store, tying the reply to this
        // round-trip.
        var accepted = _leaseStore.AcceptOnline(result.Value, validationNonce);
        _lockState.Refresh();
        if (accepted is null)
        {
            return false;
        }

        // The protected domain must make a complete online round-trip before enforcement starts.
        if (accepted.BindingGeneration > previousGeneration && accepted.IsBindingTransition)
        {
            // Each round-trip gets its own nonce.
            validationNonce = CreateValidationNonce();
            result = await client.GetLeaseAsync(validationNonce, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure)
            {
                _logger.LogDebug("Binding transition retry failed: {Error}", result.Error.Message);
                // Still true: the first lease was adopted and the lock state was refreshed after
                // it.
                return true;
            }

            accepted = _leaseStore.AcceptOnline(result.Value, validationNonce);
            _lockState.Refresh();
        }

        return accepted is not null;
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one '=' pad; trimmed and made URL-safe, that
    /// is 43 characters.
    /// </summary>
    private static string CreateValidationNonce()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
