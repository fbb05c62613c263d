/*
 * Holds the site activation page path as an app-relative string.
 */
namespace Zenvavel.Framework.Web.Licensing;

public static class SiteActivationPaths
{
    public const string Page = "/activate";
}
