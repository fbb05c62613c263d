using System.Text.Json;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Options;
using Zenvavel.Framework.Core.Realtime;

using StackExchange.Redis;

namespace Zenvavel.Framework.Web.Realtime;

public static class ZenvavelRealtimeExtensions
{
    /// <summary>Registers the realtime module: the client asset, the SignalR hub with its options and optional Redis backplane, the publisher (a no-op when realtime is disabled), the endpoint configurator and startup validation of the authorizers. Call before the builder's Build().</summary>
    public static IServiceCollection AddZenvavelRealtime(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        var section = configuration.GetSection("Zenvavel:Realtime");
        // Bound once here for building the hub; the same section also feeds IOptions for runtime
        // consumers.
        var realtime = section.Get<RealtimeOptions>() ?? new RealtimeOptions();
        services.Configure<RealtimeOptions>(section);
        // Detailed errors switch on only in Development, whatever the configuration says.
        var detailedErrors = realtime.EnableDetailedErrors && environment.IsDevelopment();
        // Applies the same Development-only rule to the IOptions copy read elsewhere.
        services.PostConfigure<RealtimeOptions>(options => options.EnableDetailedErrors = options.EnableDetailedErrors && environment.IsDevelopment());
        services.AddSingleton<Framework.Core.Assets.IClientAssetProvider, RealtimeClientAssetProvider>();

        // Disabled realtime registers no hub, endpoint or backplane, only the client asset and the
        // no-op publisher.
        if (!realtime.Enabled)
        {
            // Keep injected services/handlers usable against the deterministic no-op instead of nullable plumbing.
            services.TryAddSingleton<IRealtimePublisher, NullRealtimePublisher>();
            return services;
        }

        var signalR = services.AddSignalR(hub =>
            {
                hub.EnableDetailedErrors = detailedErrors;
                // SignalR expects ClientTimeoutInterval to be about twice KeepAliveInterval, so
                // set these options together.
                hub.KeepAliveInterval = TimeSpan.FromSeconds(realtime.KeepAliveSeconds);
                hub.ClientTimeoutInterval = TimeSpan.FromSeconds(realtime.ClientTimeoutSeconds);
                hub.HandshakeTimeout = TimeSpan.FromSeconds(realtime.HandshakeTimeoutSeconds);
                hub.MaximumReceiveMessageSize = realtime.MaxReceiveMessageSizeBytes;
            })
            .AddJsonProtocol(json => json.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);

        AddBackplane(signalR, configuration, realtime);

        // Scoped, so authorizers resolved through it share the hub's per-invocation scope.
        services.AddScoped<RealtimeAuthorizerCatalog>();
        services.TryAddSingleton<IRealtimePublisher, SignalRRealtimePublisher>();
        services.AddSingleton<Framework.Web.Composition.IEndpointConfigurator, RealtimeEndpointConfigurator>();
        // Validates authorizers at startup so a misconfigured catalog fails early rather than on
        // first Subscribe.
        services.AddHostedService<RealtimeAuthorizerValidator>();
        return services;
    }

    private static void AddBackplane(ISignalRServerBuilder signalR, IConfiguration configuration, RealtimeOptions realtime)
    {
        if (!realtime.UseRedisBackplane) return;

        // Reuse the cache's connection string; a second Redis connection would drift after rotation.
        var cache = configuration.GetSection("Zenvavel:Cache").Get<CacheOptions>();
        var redisConnectionString = cache?.Redis.Configuration;
        // Startup throws rather than silently running each node without the shared backplane.
        if (cache is null || cache.Provider != CacheProvider.Redis || string.IsNullOrWhiteSpace(redisConnectionString))
            throw new InvalidOperationException("Zenvavel:Realtime:UseRedisBackplane is on, but Zenvavel:Cache is not configured for Redis. The realtime backplane reuses the cache connection; either point the cache at Redis or turn the backplane off.");

        // When Redis is shared, a deployment-specific channel prefix keeps messages of
        // different applications apart.
        signalR.AddStackExchangeRedis(redisConnectionString, redis =>
        {
            // Nodes must share the same prefix to see each other's messages.
            redis.Configuration.ChannelPrefix = RedisChannel.Literal(realtime.RedisChannelPrefix);
        });
    }
}
