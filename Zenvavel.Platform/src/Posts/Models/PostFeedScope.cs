namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>Which posts a feed page shows.</summary>
public enum PostFeedScope
{
    /// <summary>Every public post of the requested post type.</summary>
    All = 0,

    /// <summary>Posts of one post type, such as news or blog.</summary>
    PostType = 1,

    /// <summary>Posts assigned to one category and any whose parent is it.</summary>
    Category = 2,

    /// <summary>Posts carrying one tag.</summary>
    Tag = 3,

    /// <summary>Posts written by one account.</summary>
    Author = 4,
}
