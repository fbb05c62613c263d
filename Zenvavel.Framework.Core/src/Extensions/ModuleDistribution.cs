namespace Zenvavel.Framework.Core.Extensions;

/// <summary>Who signed a module package: the update service, or a developer key.</summary>
public enum ModuleDistribution
{
    Official,
    DeveloperBuilt,
    DeveloperSigned,

    /// <summary>The names the plugin and theme lists use for <see cref="Official"/>.</summary>
    First = Official,
    ServiceBound = Official,
}

public static class ModuleDistributions
{
    public static bool IsDeveloperSigned(ModuleDistribution distribution) =>
        distribution is ModuleDistribution.DeveloperBuilt or ModuleDistribution.DeveloperSigned;

    /// <summary><c>developer-built</c> and <c>private</c> name developer packages; anything else is Official.</summary>
    public static ModuleDistribution Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "developer-built" => ModuleDistribution.DeveloperBuilt,
        "private" => ModuleDistribution.DeveloperSigned,
        _ => ModuleDistribution.Official,
    };

    public static string Format(this ModuleDistribution distribution) => distribution switch
    {
        ModuleDistribution.DeveloperBuilt => "developer-built",
        ModuleDistribution.DeveloperSigned => "private",
        _ => "official",
    };
}
