using Zenvavel.Framework.Core.Realtime;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>The registered authorizers, indexed by prefix.</summary>
/// <remarks>
/// A prefix is owned by exactly ONE authorizer. Two authorizers claiming the same segment
/// is resolved by neither: that segment is refused outright, which makes the conflict visible instead
/// of letting registration order pick a winner. The startup validator already turned this into a
/// deployment failure when the container could build the set; this catalog is what runs when it cannot.
/// </remarks>
internal sealed class RealtimeAuthorizerCatalog
{
    /// <summary>
    /// A null value marks a prefix refused for having more than one claimant; a missing key means
    /// no module claims it. Both make Find return null.
    /// </summary>
    private readonly Dictionary<string, IRealtimeChannelAuthorizer?> _byPrefix;

    public RealtimeAuthorizerCatalog(
        IEnumerable<IRealtimeChannelAuthorizer> authorizers,
        IEnumerable<RealtimeRealmDescriptor> realms,
        ILogger<RealtimeAuthorizerCatalog> logger)
    {
        ArgumentNullException.ThrowIfNull(authorizers);
        ArgumentNullException.ThrowIfNull(logger);

        Catalog = new RealtimeRealmCatalog(realms);

        _byPrefix = new Dictionary<string, IRealtimeChannelAuthorizer?>(StringComparer.Ordinal);

        foreach (var group in authorizers.GroupBy(a => a.Prefix, StringComparer.Ordinal))
        {
            // Take(2) stops counting once a second claimant is seen, so a large group costs no
            // more than two items.
            if (group.Take(2).Count() > 1)
            {
                // Ambiguous: refuse the whole prefix rather than guessing which module owns it.
                logger.LogError(
                    "Realtime prefix {Prefix} is claimed by more than one module; every channel under it is refused.",
                    group.Key);

                // The key is kept with a null value so the prefix stays recorded as refused rather
                // than merely absent.
                _byPrefix[group.Key] = null;
                continue;
            }

            // Ordinal grouping means prefixes differing only in case are separate owners here.
            _byPrefix[group.Key] = group.First();
        }
    }

    /// <summary>The authorizer that owns <paramref name="prefix"/>, or null when none does.</summary>
    public IRealtimeChannelAuthorizer? Find(string prefix)
        => _byPrefix.TryGetValue(prefix, out var authorizer) ? authorizer : null;

    /// <summary>The realms modules declare.</summary>
    public RealtimeRealmCatalog Catalog { get; }

    /// <summary>
    /// True when the channel's realm has exactly one authorizer, or none and a declaration. A prefix
    /// refused for having two claimants stays refused.
    /// </summary>
    public bool TryValidate(string channel)
        => RealtimeChannelName.TrySplit(channel, out var realm, out _)
            && (_byPrefix.TryGetValue(realm!, out var owner) ? owner is not null : Catalog.Find(realm!) is not null);

    /// <summary>The channel's authorizer; a realm with none of its own gets the default one, which grants.</summary>
    public (IRealtimeChannelAuthorizer Authorizer, bool IsDefault) Resolve(string channel)
    {
        RealtimeChannelName.TrySplit(channel, out var realm, out _);
        return Find(realm ?? string.Empty) is { } owner ? (owner, false) : (new DefaultAuthorizer(realm ?? string.Empty), true);
    }

    private sealed class DefaultAuthorizer(string prefix) : IRealtimeChannelAuthorizer
    {
        public string Prefix => prefix;

        public Task<bool> AuthorizeAsync(HubCallerContext context, string channel) => Task.FromResult(true);
    }
}
