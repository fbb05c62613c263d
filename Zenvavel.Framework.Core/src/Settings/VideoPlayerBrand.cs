/*
 * Immutable brand-badge values; Show starts false and the text members start null.
 */
namespace Zenvavel.Framework.Core.Settings;

/// <summary>The brand badge the player shows.</summary>
public sealed record VideoPlayerBrand
{
    public bool Show { get; init; }

    public string? Name { get; init; }

    public string? Url { get; init; }

    public string? LogoUrl { get; init; }

    public string? Position { get; init; }
}
