/*
 * Tells content routing which normalized paths belong to post archives and feeds and so cannot
 * serve as content paths. It mirrors the routes mapped by PostEndpointConfigurator.
 */
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Posts;

internal sealed class PostReservedPathProvider(IPostTypeRegistry postTypes) : IReservedContentPathProvider
{
    private static readonly string[] FixedRoots = ["posts", "category", "tag", "author", "feed"];

    /// <summary>
    /// Null or blank paths are never reserved. The path is trimmed of whitespace and slashes and
    /// compared case-insensitively. For "/Tag/news/", "Tag/news" is reserved under the "tag" root.
    /// "articles/my-post" is not reserved, because only a type's slug and its feed paths are.
    /// </summary>
    public bool IsReserved(string? normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return false;
        }

        var path = normalizedPath.Trim().Trim('/');
        if (postTypes.All.Any(descriptor =>
                descriptor.IsPublic &&
                descriptor.HasArchive &&
                (string.Equals(descriptor.ArchiveSlug, path, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(descriptor.ArchiveSlug + "/feed", path, StringComparison.OrdinalIgnoreCase) ||
                 path.StartsWith(descriptor.ArchiveSlug + "/feed/", StringComparison.OrdinalIgnoreCase))))
        {
            return true;
        }

        return FixedRoots.Any(root =>
            string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase));
    }
}
