namespace Zenvavel.Framework.Core.Options;

/// <summary>Where the distributed tier of the cache lives.</summary>
public enum CacheProvider
{
    /// <summary>In process only.</summary>
    Memory,

    /// <summary>Redis, under <c>Zenvavel:Cache:Redis</c>.</summary>
    Redis
}

/// <summary>The <c>Zenvavel:Cache</c> configuration section.</summary>
public sealed class CacheOptions
{
    public CacheProvider Provider { get; set; }

    public CacheRedisOptions Redis { get; set; } = new();
}

/// <summary>The <c>Zenvavel:Cache:Redis</c> configuration section.</summary>
public sealed class CacheRedisOptions
{
    /// <summary>The Redis connection string.</summary>
    public string? Configuration { get; set; }

    /// <summary>The prefix of this deployment's keys.</summary>
    public string? InstanceName { get; set; }
}
