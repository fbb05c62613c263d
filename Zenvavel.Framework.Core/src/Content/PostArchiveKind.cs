namespace Zenvavel.Framework.Core.Content;

/// <summary>Which listing a post archive page is.</summary>
public enum PostArchiveKind
{
    /// <summary>All posts.</summary>
    Blog,
    PostType,
    Category,
    Tag,
    Author,
    Search,
}
