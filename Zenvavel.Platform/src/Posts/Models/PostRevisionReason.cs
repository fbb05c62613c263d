namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>Why a revision snapshot was taken.</summary>
public enum PostRevisionReason
{
    /// <summary>First save of a new post.</summary>
    Created = 0,

    /// <summary>Normal editing save.</summary>
    Updated = 1,

    /// <summary>Moved to published.</summary>
    Published = 2,

    /// <summary>Given a future publish date, taking it out of public listings.</summary>
    Scheduled = 3,

    /// <summary>Moved between draft, review and archive without new content.</summary>
    StatusChanged = 4,

    /// <summary>Content replaced from an earlier revision.</summary>
    Restored = 5,
}
