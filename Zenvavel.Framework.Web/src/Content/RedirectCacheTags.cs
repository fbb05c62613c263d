/*
 * Holds the single cache tag string, named All, for redirect caching.
 */
namespace Zenvavel.Framework.Web.Content;

public static class RedirectCacheTags
{
    public const string All = "zenvavel-redirects";
}
