namespace Zenvavel.Framework.Core.Content;

/// <summary>What became of a submitted comment.</summary>
public enum ContentCommentState
{
    Approved,
    Pending,
    Rejected,
}
