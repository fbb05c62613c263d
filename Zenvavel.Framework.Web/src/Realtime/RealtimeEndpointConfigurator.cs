using Zenvavel.Framework.Core.Realtime;
using Zenvavel.Framework.Web.Composition;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>Maps <see cref="ZenvavelHub"/> at the configured path.</summary>
internal sealed class RealtimeEndpointConfigurator : IEndpointConfigurator
{
    private readonly IOptions<RealtimeOptions> _options;

    public RealtimeEndpointConfigurator(IOptions<RealtimeOptions> options)
    {
        _options = options;
    }

    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        var realtime = _options.Value;
        if (!realtime.Enabled)
        {
            // When disabled, no hub route exists at all, so clients get no endpoint rather than a
            // refused connection.
            return;
        }

        // Caps the WebSocket/SSE handshake with the realtime rate-limit policy.
        endpoints.MapHub<ZenvavelHub>(realtime.Path, hub =>
        {
            // One ceiling for both buffers, applied at the transport.
            hub.ApplicationMaxBufferSize = realtime.MaxReceiveMessageSizeBytes;
            // Both buffers take the same value so neither the transport nor the application layer
            // accepts a message the other would reject.
            hub.TransportMaxBufferSize = realtime.MaxReceiveMessageSizeBytes;
        }).RequireRateLimiting("zenvavel-realtime");
    }
}
