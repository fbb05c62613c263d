using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

/// <summary>Loads the stored API security policy once the host starts; a failure keeps the defaults.</summary>
internal sealed class ApiSecurityPolicyWarmup(IApiSecurityPolicyAccessor policy, ILogger<ApiSecurityPolicyWarmup> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await policy.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Before installation there is no store to read; the defaults stay until the policy is saved.
            logger.LogWarning(exception, "The API security policy could not be loaded; the defaults apply.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
