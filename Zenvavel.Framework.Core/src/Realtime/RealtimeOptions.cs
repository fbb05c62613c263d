namespace Zenvavel.Framework.Core.Realtime;

/// <summary>The realtime hub's settings (section Zenvavel:Realtime).</summary>
public sealed class RealtimeOptions
{
    public bool Enabled { get; set; } = true;

    public string Path { get; set; } = "/realtime";

    /// <summary>Honoured only in development.</summary>
    public bool EnableDetailedErrors { get; set; }

    public int KeepAliveSeconds { get; set; } = 15;

    public int ClientTimeoutSeconds { get; set; } = 30;

    public int HandshakeTimeoutSeconds { get; set; } = 15;

    public long MaxReceiveMessageSizeBytes { get; set; } = 32 * 1024;

    public int MaxChannelNameLength { get; set; } = RealtimeChannelName.DefaultMaxLength;

    public int MaxSubscriptionsPerConnection { get; set; } = 100;

    /// <summary>Refused subscriptions after which a connection is aborted.</summary>
    public int MaxDeniedSubscriptions { get; set; } = 20;

    /// <summary>Spreads events over every node through Redis; reuses the cache's Redis connection.</summary>
    public bool UseRedisBackplane { get; set; }

    public string RedisChannelPrefix { get; set; } = "zenvavel-realtime";
}
