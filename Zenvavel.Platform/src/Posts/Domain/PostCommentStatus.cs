namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>
/// A comment's moderation state.
/// </summary>
public enum PostCommentStatus
{
    /// <summary>Submitted under a queue-first policy, awaiting a decision.</summary>
    Pending = 0,

    /// <summary>Accepted and shown.</summary>
    Approved = 1,

    /// <summary>
    /// Shown only to moderators, distinctly styled.
    /// </summary>
    Spam = 2,

    /// <summary>Soft-deleted; restorable until it is explicitly deleted permanently.</summary>
    Trash = 3,
}
