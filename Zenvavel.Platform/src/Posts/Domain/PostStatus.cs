namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>Publication state of a post.</summary>
public enum PostStatus
{
    /// <summary>Visible only to its author and to administrators.</summary>
    Draft = 0,

    /// <summary>Held awaiting an administrator's decision.</summary>
    PendingReview = 1,

    /// <summary>Leaves automatically once its scheduled publish time has passed.</summary>
    Scheduled = 2,

    /// <summary>Visible to anonymous visitors once its visibility rule is met.</summary>
    Published = 3,
}
