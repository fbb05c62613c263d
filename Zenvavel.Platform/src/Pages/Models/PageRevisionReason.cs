namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>Why a page revision was recorded.</summary>
public enum PageRevisionReason
{
    /// <summary>The first save of a page this site had not seen before.</summary>
    Created = 0,

    /// <summary>An ordinary save of a draft or an already-live page.</summary>
    Updated = 1,

    /// <summary>The page's content was published outright.</summary>
    Published = 2,

    /// <summary>The page was given a future publish date and left as content.</summary>
    Scheduled = 3,

    /// <summary>The page was moved between draft, review and archive without new content.</summary>
    StatusChanged = 4,

    /// <summary>The page was re-established from an earlier revision.</summary>
    Restored = 5,
}
