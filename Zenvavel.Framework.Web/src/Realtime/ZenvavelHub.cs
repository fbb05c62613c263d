using System.Collections.Concurrent;
using System.Threading.Channels;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Realtime;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>Multiplexes typed subscriptions over one connection. Every Subscribe runs a catalog-declared authorizer before joining its SignalR group, and the channel must have a registered handler (deny-by-default). The Redis backplane routes named channel groups to every API node.</summary>
[AllowAnonymous]
internal sealed class ZenvavelHub : Hub
{
    public const string EventMethod = "zenvavel.event";
    private readonly RealtimeAuthorizerCatalog _authorizers;
    private readonly ILogger<ZenvavelHub> _logger;
    private readonly RealtimeOptions _options;

    public ZenvavelHub(RealtimeAuthorizerCatalog authorizers, IOptions<RealtimeOptions> options, ILogger<ZenvavelHub> logger)
    {
        _authorizers = authorizers;
        _logger = logger;
        _options = options.Value;
    }

    public override Task OnConnectedAsync()
    {
        // Per-connection state lives in Context.Items, since a hub instance lasts only one
        // invocation.
        Context.Items["zenvavel.realtime.state"] = new RealtimeConnectionState();
        return base.OnConnectedAsync();
    }

    public async Task<bool> Subscribe(string channel)
    {
        var state = State();
        // Empty names and channels already joined return true without counting as denials.
        if (string.IsNullOrEmpty(channel) || state.HasChannel(channel)) return true;
        if (!RealtimeChannelName.IsValid(channel, _options.MaxChannelNameLength)) return Deny(state, channel, "invalid channel name");
        // Checked before authorization, so a full connection never reaches authorizer code.
        if (state.Channels.Count >= _options.MaxSubscriptionsPerConnection) return Deny(state, channel, "subscription limit reached");
        if (!RealtimeChannelName.TrySplit(channel, out var realm, out _)) return Deny(state, channel, "invalid channel shape");
        if (!_authorizers.TryValidate(channel)) return Deny(state, channel, "unknown realm");

        var realmDescriptor = _authorizers.Catalog.Find(realm!);
        // A null descriptor is treated like a realm that requires authentication.
        if (realmDescriptor?.AllowAnonymous != true && Context.User?.Identity?.IsAuthenticated != true) return Deny(state, channel, "authentication required");
        // The first authenticated principal is pinned under a lock so concurrent Subscribe calls
        // agree on it.
        if (realmDescriptor?.AllowAnonymous != true && state.Subject is null && Context.User is not null)
        {
            lock (state)
            {
                if (state.Subject is null)
                    state.Subject = Context.User;
            }
        }
        // Later Subscribes must see the same principal instance; a swapped user is refused.
        if (realmDescriptor?.AllowAnonymous != true && !ReferenceEquals(state.Subject, Context.User)) return Deny(state, channel, "authenticated user changed");

        var (authorizer, isDefault) = _authorizers.Resolve(channel);
        // A default authorizer skips the call and allows the join.
        if (!isDefault && !await authorizer.AuthorizeAsync(Context, channel).ConfigureAwait(false)) return Deny(state, channel, "authorization refused");

        // Add to the group BEFORE marking the channel joined. If AddToGroup throws, the client's
        // invoke() surfaces an error and it may retry; a channel stranded in state.Channels would
        // make that retry return `true` early off `state.HasChannel` without ever joining the
        // group, leaving the client believing it is subscribed while the group membership is
        // absent. Joining first makes a failed attempt safe to retry.
        await Groups.AddToGroupAsync(Context.ConnectionId, channel, Context.ConnectionAborted).ConfigureAwait(false);
        state.Channels.Add(channel);
        return true;
    }

    public async Task Unsubscribe(string channel)
    {
        var state = State();
        // Only channels this connection joined are removed from groups; unknown names do nothing.
        if (channel is null || !state.Channels.Remove(channel)) return;
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, channel, Context.ConnectionAborted).ConfigureAwait(false);
    }

    public long Ping()
    {
        // Server time in Unix milliseconds, letting the client estimate clock offset and
        // round-trip time.
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private bool Deny(RealtimeConnectionState state, string channel, string reason)
    {
        _logger.LogDebug("Realtime subscription refused for {Channel} on {ConnectionId}: {Reason}.", channel, Context.ConnectionId, reason);
        // Each denial counts; past MaxDeniedSubscriptions the connection is aborted, though false
        // is still returned.
        if (state.RecordDenied(_options.MaxDeniedSubscriptions))
        {
            _logger.LogWarning("Realtime connection {ConnectionId} exceeded {Limit} refused subscriptions; aborting.", Context.ConnectionId, _options.MaxDeniedSubscriptions);
            Context.Abort();
        }
        return false;
    }

    private RealtimeConnectionState State()
    {
        // Falls back to creating state if OnConnectedAsync's entry is absent.
        if (Context.Items.TryGetValue("zenvavel.realtime.state", out var value) && value is RealtimeConnectionState state)
            return state;

        var created = new RealtimeConnectionState();
        Context.Items["zenvavel.realtime.state"] = created;
        return created;
    }
}
