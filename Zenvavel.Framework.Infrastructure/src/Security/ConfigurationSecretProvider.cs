using Microsoft.Extensions.Configuration;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Infrastructure.Security;

/// <summary>
/// Reads named platform secrets from the host <see cref="IConfiguration"/>, under a dedicated configuration
/// section, so they can come from user secrets or an environment variable rather than being embedded in code.
/// </summary>
internal sealed class ConfigurationSecretProvider(IConfiguration configuration) : ISecretProvider
{
    // The configuration section, and a ':' delimiter so a key can be nested (say, "Google:ClientSecret") without
    // each caller repeating the section name.
    private const string SectionName = "Zenvavel:Secrets";

    public string? GetSecret(string key)
    {
        // A null or empty key throws before the lookup, so no read is made against a path that
        // ends in ':'.
        ArgumentException.ThrowIfNullOrEmpty(key);

        // Returns null when the key is absent. For example, key "Google:ClientSecret" reads
        // "Zenvavel:Secrets:Google:ClientSecret".
        return configuration[SectionName + ":" + key];
    }

    /// <summary>
    /// Only an absent key throws. A key set to an empty string is returned as an empty string.
    /// </summary>
    public string GetRequiredSecret(string key)
    {
        // A missing secret is reported as InvalidOperationException, naming the configuration key to set.
        return GetSecret(key)
            ?? throw new InvalidOperationException(
                $"Required secret '{key}' is not configured. Set '{SectionName}:{key}' via user-secrets or an " +
                $"environment variable.");
    }
}
