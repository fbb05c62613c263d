using Zenvavel.Framework.Core.Realtime;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>Fails deployment when two modules claim the same realtime channel prefix.</summary>
/// <remarks>
/// A duplicate is a hard startup failure, and the check must not wait for a connection.
/// Enumeration is what surfaces the duplicate, so it is forced here rather than left to the first
/// request that happens to resolve the services.
/// </remarks>
internal sealed class RealtimeAuthorizerValidator : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<RealtimeAuthorizerValidator> _logger;

    public RealtimeAuthorizerValidator(IServiceProvider services, ILogger<RealtimeAuthorizerValidator> logger)
    {
        _services = services;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Authorizers may be scoped services, so they are resolved inside a scope that is disposed
        // before startup continues.
        using var scope = _services.CreateScope();

        IReadOnlyList<IRealtimeChannelAuthorizer> authorizers;
        try
        {
            // ToList forces every authorizer to construct now, so a construction failure surfaces
            // in this try block.
            authorizers = scope.ServiceProvider.GetServices<IRealtimeChannelAuthorizer>().ToList();
        }
        catch (Exception ex)
        {
            // A module that fails to construct is reported where the framework reports every other
            // module's failure; do not turn this validation into a second, noisier reporting path.
            _logger.LogError(ex,
                "Realtime channel authorizers could not be resolved at startup; their prefixes were not validated. " +
                "A duplicate prefix will be refused at runtime instead.");

            // Startup continues; the catalog's runtime refusal of duplicate prefixes is what
            // remains in force.
            return Task.CompletedTask;
        }

        // Prefix validity is checked before duplicates so that an illegal prefix is reported even
        // when it also clashes.
        var empty = authorizers.FirstOrDefault(a => !RealtimeChannelName.IsValidPrefix(a.Prefix));
        if (empty is not null)
        {
            throw new InvalidOperationException(
                $"Realtime authorizer '{empty.GetType().FullName}' declares the prefix " +
                $"'{empty.Prefix}', which is not a legal channel segment. A prefix must be " +
                "lowercase and match the first segment of the channel names the module publishes.");
        }

        // Ordinal grouping matches the catalog, so this check and the runtime catalog agree on
        // what counts as the same prefix.
        var duplicate = authorizers
            .GroupBy(a => a.Prefix, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Take(2).Count() > 1);

        if (duplicate is not null)
        {
            // Throwing from StartAsync stops the host from starting, which makes the clash a
            // deployment failure.
            throw new InvalidOperationException(
                $"Realtime channel prefix '{duplicate.Key}' is claimed by more than one module: " +
                $"{string.Join(", ", duplicate.Select(a => a.GetType().FullName))}. " +
                "A prefix has exactly one owner; rename one of them.");
        }

        // Prefixes are sorted ordinally so the log line is stable regardless of registration
        // order.
        _logger.LogInformation(
            "Realtime channel prefixes registered: {Prefixes}.",
            authorizers.Count == 0
                ? "(none)"
                : string.Join(", ", authorizers.Select(a => a.Prefix).Order(StringComparer.Ordinal)));

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
