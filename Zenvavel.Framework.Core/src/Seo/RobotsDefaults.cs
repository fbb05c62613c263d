namespace Zenvavel.Framework.Core.Seo;

/// <summary>The rules robots.txt gives every crawler before any custom rule.</summary>
public static class RobotsDefaults
{
    /// <summary>
    /// With search engines disallowed the whole site is closed; otherwise only the admin panel and
    /// the API are.
    /// </summary>
    public static IReadOnlyList<RobotsRule> For(bool allowSearchEngines)
        => allowSearchEngines
            ? [new(RobotsDirective.Disallow, "/admin/"), new(RobotsDirective.Disallow, "/api/")]
            : [new(RobotsDirective.Disallow, "/")];
}
