/*
 * Holds the key string "posts.latest" used to name a front page source.
 */
namespace Zenvavel.Framework.Web.Content;

public static class FrontPageSourceKeys
{
    public const string LatestPosts = "posts.latest";
}
