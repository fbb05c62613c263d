namespace Zenvavel.Framework.Core.Settings;

/// <summary>The site's name, tagline, logo and default culture, in the current culture.</summary>
public sealed record SiteMetadata(string Name, string? Tagline, string? LogoUrl, string DefaultCulture)
{
    public string? AdminEmail { get; init; }

    public string? CopyrightText { get; init; }
}
